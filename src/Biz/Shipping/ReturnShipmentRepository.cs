/*
 * Stores and reads return shipment records in the MongoDB collection "return_shipments", which is
 * fetched from the database centre on each access. Both lookups return null for a blank id or one
 * whose length is not 24, without querying. CreateAsync gives the record a new id if it has none
 * and stamps both timestamps before inserting it. UpdateAsync restamps UpdatedAt and replaces the
 * whole stored document with the same Id. ListAsync filters by tenant and, optionally, by customer
 * email.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Shipping
{
    public class ReturnShipmentRepository : PlatformDbRepository<PlatformDb>, IReturnShipmentRepository
    {
        public ReturnShipmentRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
        {
        }

        private IMongoCollection<ReturnShipment> Collection
            => DbCentre.GetCollection<ReturnShipment>("return_shipments");

        public async Task<ReturnShipment> GetByIdAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
                return null;
            return await Collection.Find(r => r.Id == new DbObjectId(id)).FirstOrDefaultAsync();
        }

        public async Task<ReturnShipment> GetByOriginalShipmentIdAsync(string originalShipmentId)
        {
            if (string.IsNullOrWhiteSpace(originalShipmentId) || originalShipmentId.Length != 24)
                return null;
            var filter = Builders<ReturnShipment>.Filter.Eq(r => r.OriginalShipmentId, new DbObjectId(originalShipmentId));
            return await Collection.Find(filter).FirstOrDefaultAsync();
        }

        public async Task<ReturnShipment> CreateAsync(ReturnShipment returnShipment)
        {
            if (returnShipment == null)
                throw new ArgumentNullException(nameof(returnShipment));
            if (returnShipment.Id.IsNullOrEmpty())
                returnShipment.Id = DbObjectId.NewId();
            // CreatedAt and UpdatedAt come from two separate clock reads, so they can differ
            // slightly.
            returnShipment.CreatedAt = DateTime.UtcNow;
            returnShipment.UpdatedAt = DateTime.UtcNow;
            await Collection.InsertOneAsync(returnShipment);
            return returnShipment;
        }

        public async Task<bool> UpdateAsync(ReturnShipment returnShipment)
        {
            if (returnShipment == null)
                throw new ArgumentNullException(nameof(returnShipment));
            returnShipment.UpdatedAt = DateTime.UtcNow;
            var result = await Collection.ReplaceOneAsync(r => r.Id == returnShipment.Id, returnShipment);
            // If no stored document has this Id, nothing is modified or inserted, so the result is
            // false.
            return result.ModifiedCount > 0;
        }

        public async Task<List<ReturnShipment>> ListAsync(string tenantId, string customerEmail = null)
        {
            // A null tenantId matches only documents whose TenantId is null or missing.
            var filter = Builders<ReturnShipment>.Filter.Eq(r => r.TenantId, tenantId);
            if (!string.IsNullOrWhiteSpace(customerEmail))
                filter &= Builders<ReturnShipment>.Filter.Eq(r => r.CustomerEmail, customerEmail);
            return await Collection.Find(filter).ToListAsync();
        }
    }
}
