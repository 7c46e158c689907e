/*
 * Records carrier webhook deliveries that have already been handled so repeats can be recognised.
 * Each record is an untyped BSON document holding the lower-cased carrier code, the signature id
 * and the receipt time. CompositeKey builds the matching lookup, so carrier codes compare
 * case-insensitively while signature ids compare exactly. MarkProcessedAsync checks first and then
 * inserts, returning true only for the call that stores the record.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo;
using TorroZo.Common.Infrastructure;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Shipping
{
    /// <summary>
    /// Idempotency for carrier webhook deliveries. Collection:
    /// <c>shipping_webhook_processed</c>. One row per <c>(carrierCode, signatureId)</c> pair.
    /// </summary>
    public class ShippingWebhookSignatureRepository : PlatformDbRepository<PlatformDb>, IShippingWebhookSignatureRepository, TorroZo.Data.Platform.IShippingWebhookSignatureRepository, IScopedService, IOEliteService
    {
        public ShippingWebhookSignatureRepository(PlatformDb dbCentre, IAppConfig appConfig)
            : base(dbCentre, appConfig)
        {
        }

        /// <summary>
        /// Uses the raw database handle with BsonDocument instead of a mapped type, so the field
        /// names written in MarkProcessedAsync must match those in CompositeKey.
        /// </summary>
        private IMongoCollection<BsonDocument> Collection =>
            DbCentre.GetDatabase().GetCollection<BsonDocument>("shipping_webhook_processed");

        public async Task<bool> IsProcessedAsync(string carrierCode, string signatureId)
        {
            // Blank inputs count as not processed, and nothing is queried.
            if (string.IsNullOrWhiteSpace(carrierCode) || string.IsNullOrWhiteSpace(signatureId))
            {
                return false;
            }

            var filter = CompositeKey(carrierCode, signatureId);
            return await Collection.Find(filter).AnyAsync();
        }

        public async Task<bool> MarkProcessedAsync(string carrierCode, string signatureId, DateTime receivedAt)
        {
            if (string.IsNullOrWhiteSpace(carrierCode) || string.IsNullOrWhiteSpace(signatureId))
            {
                // Blank inputs are refused with false, the same value a replay gets, so callers
                // cannot tell the two apart.
                return false;
            }

            if (await IsProcessedAsync(carrierCode, signatureId))
            {
                return false; // already recorded — caller treats as a replay
            }

            try
            {
                var doc = new BsonDocument
                {
                    { "carrierCode", carrierCode.ToLowerInvariant() },
                    { "signatureId", signatureId },
                    { "receivedAt", receivedAt }
                };
                await Collection.InsertOneAsync(doc, new InsertOneOptions { BypassDocumentValidation = false });
                return true;
            }
            catch (MongoWriteException ex) when (ex.WriteError.Category == ServerErrorCategory.DuplicateKey)
            {
                // Lost the race against a concurrent webhook delivery — treat as a replay.
                return false;
            }
        }

        /// <summary>
        /// Example: carrier Carrier1 with signature abc matches a stored carrierCode carrier1 with
        /// signatureId abc, but not one with signatureId ABC.
        /// </summary>
        private static FilterDefinition<BsonDocument> CompositeKey(string carrierCode, string signatureId) =>
            Builders<BsonDocument>.Filter.Eq("carrierCode", carrierCode.ToLowerInvariant())
            & Builders<BsonDocument>.Filter.Eq("signatureId", signatureId);
    }
}
