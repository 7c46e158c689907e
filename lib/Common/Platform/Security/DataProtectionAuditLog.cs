namespace TorroZo.Common.Platform.Security;

/// <summary>A data-protection request about a customer or merchant (access, erasure...) and its handling.</summary>
public class DataProtectionAuditLog
{
    public DbObjectId Id { get; set; }

    /// <summary>The request's reference, "DPR-yyyyMMdd-{Id}" unless given.</summary>
    public string? RequestId { get; set; }

    public DataSubjectType SubjectType { get; set; }

    public DbObjectId? SubjectMerchantId { get; set; }

    public DbObjectId? SubjectCustomerId { get; set; }

    public string? SubjectEmail { get; set; }

    /// <summary>The merchant whose data the request concerns.</summary>
    public DbObjectId? OwnerMerchantId { get; set; }

    public DataProtectionAction Action { get; set; }

    public DataProtectionRequestStatus Status { get; set; }

    public DbObjectId? PerformedBy { get; set; }

    public string? Notes { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime RequestedOnUtc { get; set; }

    public DateTime? RetentionReviewDate { get; set; }
}

public enum DataSubjectType
{
    Customer,
    Merchant
}

public enum DataProtectionAction
{
    AccessRequest,
    DataExport,
    Rectification,
    Erasure,
    ConsentWithdrawal
}

public enum DataProtectionRequestStatus
{
    Received,
    Processing,
    Completed,
    Rejected
}
