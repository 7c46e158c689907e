/*
 * Records handling fee postings and marks them reversed. Reads, creates and reversals all go
 * through the same three-field filter from CompositeKey, so a posting is found by tenant, event
 * type and subject, not by its id. Creating checks that key first and declines to insert when a
 * posting already matches it.
 */
using MongoDB.Driver;

using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;


namespace TorroZo.Data.Platform.Biz.Shipping;

public class HandlingFeePostingRepository : PlatformDbRepository<PlatformDb>, IHandlingFeePostingRepository
{
    public HandlingFeePostingRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    private IMongoCollection<HandlingFeePosting> Collection =>
        DbCentre.GetCollection<HandlingFeePosting>("handling_fee_postings");


    private static FilterDefinition<HandlingFeePosting> CompositeKey(string tenantId,
        HandlingFeeEventType eventType, string subjectId) =>
        Builders<HandlingFeePosting>.Filter.Eq(p => p.TenantId, tenantId)
        & Builders<HandlingFeePosting>.Filter.Eq(p => p.EventType, eventType)
        & Builders<HandlingFeePosting>.Filter.Eq(p => p.SubjectId, subjectId);


    public async Task<HandlingFeePosting> GetAsync(string tenantId, HandlingFeeEventType eventType, string subjectId)
    {
        // A null or blank tenant or subject returns null without querying.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(subjectId)) return null;
        return await Collection.Find(CompositeKey(tenantId, eventType, subjectId)).FirstOrDefaultAsync();
    }


    public async Task<HandlingFeePosting> CreateAsync(HandlingFeePosting posting)
    {
        if (posting == null) throw new ArgumentNullException(nameof(posting));
        if (posting.Id.IsNullOrEmpty()) posting.Id = DbObjectId.NewId();

        var existing = await Collection
            .Find(CompositeKey(posting.TenantId, posting.EventType, posting.SubjectId))
            .FirstOrDefaultAsync();
        // Null tells the caller a posting already exists for this key. The new posting is not
        // stored, although its Id may already have been set above.
        if (existing != null) return null;

        await Collection.InsertOneAsync(posting);
        return posting;
    }


    /// <summary>
    /// Unlike GetAsync, blank arguments are not checked here and go straight into the filter.
    /// </summary>
    public async Task<bool> ReverseAsync(string tenantId, HandlingFeeEventType eventType, string subjectId)
    {
        var update = Builders<HandlingFeePosting>.Update
                                .Set(p => p.Reversed, true)
                                .Set(p => p.ReversedAt, DateTime.UtcNow);

        var result = await Collection.UpdateOneAsync(CompositeKey(tenantId, eventType, subjectId), update);
        // This relies on ModifiedCount, so false means no stored document changed, for example
        // when no posting matched the key.
        return result.ModifiedCount > 0;
    }
}
