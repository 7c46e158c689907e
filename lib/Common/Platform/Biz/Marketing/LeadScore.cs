namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The score of one lead of a merchant.</summary>
public class LeadScore
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId LeadId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
