/*
 * Declares creating a carrier adjustment, returning the created entity, and listing adjustments by
 * shipment id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform
{
    public interface ICarrierAdjustmentRepository
    {
        Task<CarrierAdjustment> CreateAsync(CarrierAdjustment adjustment);

        Task<List<CarrierAdjustment>> ListByShipmentAsync(string shipmentId);
    }
}
