/*
 * Stores and queries social media posts and connected accounts per merchant, through the
 * SocialMediaPosts and SocialMediaAccounts collections of PlatformDb. The create methods give a
 * new object an id and creation time, then write it with an upsert. Reading one post, listing and
 * deleting all filter on the owning merchant id, so callers must pass the merchant along with any
 * id.
 */
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;
using MongoDB.Driver;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>
/// Repository for social media posts and account connections.
/// </summary>
public class SocialMediaRepository : PlatformDbRepository
{
    public SocialMediaRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig) { }

    // ── Posts ─────────────────────────────────────────────────────────────────

    public async Task<SocialMediaPost> CreatePostAsync(SocialMediaPost post)
    {
        // Only an object with an empty Id gets a fresh id and CreatedOnUtc; one that already has
        // an Id keeps its CreatedOnUtc and replaces the stored post.
        if (post.Id == DbObjectId.Empty)
        {
            post.Id = DbObjectId.NewId();
            post.CreatedOnUtc = DateTime.UtcNow;
        }
        post.UpdatedOnUtc = DateTime.UtcNow;
        // Upsert lets a newly assigned id insert a document rather than needing an existing one.
        await DbCentre.SocialMediaPosts.ReplaceAsync(post, upsert: true);
        return post;
    }

    public async Task<SocialMediaPost?> GetPostByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        // Matching on the merchant as well as the id keeps a post id from reaching another
        // merchant's post.
        return await DbCentre.SocialMediaPosts
            .Where(p => p.Id == id && p.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    public async Task<(List<SocialMediaPost> Items, int Total)> ListPostsAsync(
        DbObjectId merchantId,
        PostStatus? status = null,
        SocialPlatform? platform = null,
        string? campaignId = null,
        int page = 1,
        int pageSize = 20)
    {
        var query = DbCentre.SocialMediaPosts
            .Where(p => p.OwnerMerchantId == merchantId);

        // Each filter is added only when its argument is given; an empty campaignId counts as
        // absent.
        if (status.HasValue)
            query = query.Where(p => p.Status == status.Value);
        if (platform.HasValue)
            query = query.Where(p => p.Platforms.Contains(platform.Value));
        if (!string.IsNullOrEmpty(campaignId))
            query = query.Where(p => p.CampaignId == campaignId);

        // Counted on the filtered query before paging, so Total is all matches, not just this
        // page.
        var total = (int)await query.CountAsync();

        // Newest first; page 3 with pageSize 20 skips 40 and returns matches 41 to 60.
        var items = await query
            .OrderByDescending(p => p.CreatedOnUtc)
            .Skip((page - 1) * pageSize)
            .Limit(pageSize)
            .FetchAsync();

        return (items, total);
    }

    public async Task<SocialMediaPost> UpdatePostAsync(SocialMediaPost post)
    {
        post.UpdatedOnUtc = DateTime.UtcNow;
        // No upsert flag is passed here, unlike CreatePostAsync.
        await DbCentre.SocialMediaPosts.ReplaceAsync(post);
        return post;
    }

    public async Task<bool> DeletePostAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await DbCentre.SocialMediaPosts
            .Where(p => p.Id == id && p.OwnerMerchantId == merchantId)
            .DeleteAsync();
        // False when no post matched both the id and the merchant.
        return result.DeletedCount > 0;
    }

    // ── Accounts ──────────────────────────────────────────────────────────────

    public async Task<SocialMediaAccount> CreateAccountAsync(SocialMediaAccount account)
    {
        // Same id and timestamp rule as CreatePostAsync.
        if (account.Id == DbObjectId.Empty)
        {
            account.Id = DbObjectId.NewId();
            account.CreatedOnUtc = DateTime.UtcNow;
        }
        account.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.SocialMediaAccounts.ReplaceAsync(account, upsert: true);
        return account;
    }

    public async Task<List<SocialMediaAccount>> GetAccountsAsync(DbObjectId merchantId)
    {
        return await DbCentre.SocialMediaAccounts
            .Where(a => a.OwnerMerchantId == merchantId)
            .OrderBy(a => a.Platform)
            .FetchAsync();
    }

    public async Task<bool> DisconnectAccountAsync(DbObjectId id, DbObjectId merchantId)
    {
        // Disconnecting removes the account document itself, scoped to the merchant.
        var result = await DbCentre.SocialMediaAccounts
            .Where(a => a.Id == id && a.OwnerMerchantId == merchantId)
            .DeleteAsync();
        return result.DeletedCount > 0;
    }
}
