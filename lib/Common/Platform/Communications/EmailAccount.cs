/*
 * Describes a mailbox a merchant's user connected: its address, active flag, unread count, quota
 * used, and sync, creation, update and deletion times.
 */
namespace TorroZo.Common.Platform.Communications;

/// <summary>A mailbox that a merchant's user connected; DeletedAt marks one removed.</summary>
public class EmailAccount
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId UserId { get; set; }

    public string Email { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public int UnreadCount { get; set; }

    /// <summary>
    /// Held as a long, so values beyond the int range fit.
    /// </summary>
    public long QuotaUsed { get; set; }

    public DateTime? LastSyncAt { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }
}

public class EmailAccountCollection : EntityCollection<EmailAccount>
{
}
