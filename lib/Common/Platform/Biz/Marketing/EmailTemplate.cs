/*
 * A merchant's reusable email template with a name, a subject, notes, a category such as Welcome
 * or AbandonedCart, and a Draft, Active or Archived status. Usage is tracked by UsageCount and a
 * nullable LastUsedUtc, beside who created and last modified it and when.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's email template, with how often and when it was last used.</summary>
public class EmailTemplate
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public string? Notes { get; set; }

    public EmailTemplateCategory Category { get; set; }

    public EmailTemplateStatus Status { get; set; }

    /// <summary>
    /// Tags starts as an empty list rather than null, unlike the nullable Tags on segments and
    /// automations.
    /// </summary>
    public List<string> Tags { get; set; } = new();

    public int UsageCount { get; set; }

    public DateTime? LastUsedUtc { get; set; }

    public DbObjectId CreatedByUserId { get; set; }

    public DbObjectId LastModifiedByUserId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum EmailTemplateCategory
{
    Newsletter,
    Promotional,
    Transactional,
    Welcome,
    AbandonedCart
}

public enum EmailTemplateStatus
{
    Draft,
    Active,
    Archived
}
