/*
 * Plain data holder for a provider's shipment totals, rates and averages, with shipments counted
 * per service and per country.
 */
using TorroZo;

namespace TorroZo.Data.Platform.OmniChannel;

public class ProviderUsageStatistics
{
    public int TotalShipments { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageShipmentCost { get; set; }
    public decimal SuccessRate { get; set; }
    public decimal AverageDeliveryTime { get; set; }
    
    /// <summary>
    /// Uses the default string comparer, so keys that differ only in case are kept apart.
    /// </summary>
    public Dictionary<string, int> ShipmentsByService { get; set; } = new();
    public Dictionary<string, int> ShipmentsByCountry { get; set; } = new();
}
