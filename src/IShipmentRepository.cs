using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform;

/// <summary>
/// Shipment storage; ids, carrier codes and tracking numbers are plain strings.
/// </summary>
public interface IShipmentRepository
{
    /// <summary>Get single shipment by ID</summary>
    Task<Shipment?> GetByIdAsync(string id);

    /// <summary>List shipments with pagination and optional filters</summary>
    Task<List<Shipment>> ListAsync(int page = 1, int pageSize = 20, string orderId = null, string carrierCode = null, ShipmentStatus? status = null);

    /// <summary>Create a new shipment record</summary>
    Task<Shipment?> CreateAsync(Shipment shipment);

    /// <summary>Update an existing shipment</summary>
    Task<bool> UpdateAsync(Shipment shipment);

    /// <summary>Delete a shipment by ID</summary>
    Task<bool> DeleteAsync(string id);

    /// <summary>Retrieve shipments for a given carrier</summary>
    Task<List<Shipment>> GetByCarrierAsync(string carrierCode, int limit = 100);

    /// <summary>Get shipment by tracking number (optionally narrowed by carrier)</summary>
    Task<Shipment?> GetByTrackingNumberAsync(string trackingNumber, string? carrierCode = null);
    
    /// <summary>Update shipment status and details from webhook event data</summary>
    Task<bool> UpdateFromWebhookAsync(Shipment shipment);
}
