using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform;

/// <summary>
/// Return shipments, each looked up by its own id or by the shipment it returns.
/// </summary>
public interface IReturnShipmentRepository
{
    /// <summary>Get a single return shipment by ID</summary>
    Task<ReturnShipment?> GetByIdAsync(string id);
    
    /// <summary>Get return shipment by original shipment ID</summary>
    Task<ReturnShipment?> GetByOriginalShipmentIdAsync(string originalShipmentId);
    
    /// <summary>Create a new return shipment</summary>
    Task<ReturnShipment?> CreateAsync(ReturnShipment returnShipment);
    
    /// <summary>Update an existing return shipment</summary>
    Task<bool> UpdateAsync(ReturnShipment returnShipment);
    
    /// <summary>List return shipments for a tenant</summary>
    Task<List<ReturnShipment>> ListAsync(string tenantId, string customerEmail = null);
}
