namespace TorroZo.Common.Platform.Security;

/// <summary>An app password for mail clients, as a caller hands it in; it is stored as an AppPassword.</summary>
public class MailAppPassword
{
    public string? Id { get; set; }

    public string? HashedPassword { get; set; }

    public string? Label { get; set; }

    public List<string>? AllowedProtocols { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? LastUsedAt { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public bool IsActive { get; set; }

    public string? CreatedByIp { get; set; }

    public string? LastUsedIp { get; set; }

    public int UsageCount { get; set; }
}
