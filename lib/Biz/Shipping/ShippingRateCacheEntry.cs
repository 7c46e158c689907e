using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Shipping;

/// <summary>Shipping rates cached under one key until ExpiresAt.</summary>
[DbCollection("shipping_rate_snapshots")]
public class ShippingRateCacheEntry
{
    public DbObjectId Id { get; set; }

    public string CacheKey { get; set; } = "";

    public DateTime CachedAt { get; set; }

    public DateTime ExpiresAt { get; set; }
}
