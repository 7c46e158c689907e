namespace TorroZo.Biz.Shipping;

/// <summary>A tenant's settings for one carrier; one per tenant and carrier code (stored in lower case).</summary>
public class CarrierAccountSetting
{
    public DbObjectId Id { get; set; }

    public string TenantId { get; set; } = "";

    public string CarrierCode { get; set; } = "";

    public DateTime UpdatedAt { get; set; }
}
