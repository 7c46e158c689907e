namespace TorroZo.Biz.Shipping;

/// <summary>
/// A carrier's connection settings: a platform config has an empty TenantId, a BYO (bring your own
/// account) config its tenant's id. Credentials and webhook secret are stored as ciphertext.
/// </summary>
public class CarrierConfig
{
    public DbObjectId Id { get; set; }

    public string TenantId { get; set; } = "";

    public string CarrierCode { get; set; } = "";

    public CarrierAccountMode AccountMode { get; set; }

    public bool IsActive { get; set; }

    public string? EncryptedCredentials { get; set; }

    public string? EncryptedWebhookSecret { get; set; }

    public DateTime UpdatedAt { get; set; }
}

public enum CarrierAccountMode
{
    Platform,
    Byo
}
