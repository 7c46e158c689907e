/*
 * Stores and reads carrier adjustment documents in the "carrier_adjustments" MongoDB collection.
 * Creating assigns an id when none is set and then inserts. Listing returns all adjustments of one
 * shipment, matched by the shipment id converted to a DbObjectId.
 */
using MongoDB.Driver;

using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;


namespace TorroZo.Data.Platform.Biz.Shipping;

public class CarrierAdjustmentRepository : PlatformDbRepository<PlatformDb>, ICarrierAdjustmentRepository
{
    public CarrierAdjustmentRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    private IMongoCollection<CarrierAdjustment> Collection =>
        DbCentre.GetCollection<CarrierAdjustment>("carrier_adjustments");


    public async Task<CarrierAdjustment> CreateAsync(CarrierAdjustment adjustment)
    {
        if (adjustment == null) throw new ArgumentNullException(nameof(adjustment));
        // The same instance is changed and returned, so the caller sees the id it was stored
        // under.
        if (adjustment.Id.IsNullOrEmpty()) adjustment.Id = DbObjectId.NewId();
        await Collection.InsertOneAsync(adjustment);
        return adjustment;
    }


    public async Task<List<CarrierAdjustment>> ListByShipmentAsync(string shipmentId)
    {
        // Null, blank or non-24-character ids return an empty list without a query, so a
        // 23-character id never reaches new DbObjectId.
        if (string.IsNullOrWhiteSpace(shipmentId) || shipmentId.Length != 24)
            return new List<CarrierAdjustment>();

        var filter = Builders<CarrierAdjustment>.Filter.Eq(a => a.ShipmentId, new DbObjectId(shipmentId));
        return await Collection.Find(filter).ToListAsync();
    }
}
