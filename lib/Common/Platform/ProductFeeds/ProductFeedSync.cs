namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The sync state of one product on one product feed.</summary>
public class ProductFeedSync
{
    public DbObjectId Id { get; set; }

    public DbObjectId MerchantId { get; set; }

    public DbObjectId ProductId { get; set; }

    public DbObjectId ProductFeedId { get; set; }

    public DbObjectId MerchantProductFeedId { get; set; }

    public ProductFeedType FeedType { get; set; }

    public ProductSyncStatus SyncStatus { get; set; }

    public DateTime? LastSyncAttemptUtc { get; set; }

    public DateTime? LastSuccessfulSyncUtc { get; set; }

    public TimeSpan? LastSyncDuration { get; set; }

    public int ConsecutiveFailureCount { get; set; }

    public int SyncAttemptCount { get; set; }

    public List<ProductSyncError> SyncErrors { get; set; } = new();

    public string? ExternalProductId { get; set; }

    public string? ExternalVariantId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>
/// A sync's state. Success is named Synced and Completed too (the repositories use all three for
/// a finished sync), so the three are one stored value.
/// </summary>
public enum ProductSyncStatus
{
    Pending,
    Success,
    Failed,
    Synced = Success,
    Completed = Success
}

public class ProductSyncError
{
    public DateTime ErrorTimestampUtc { get; set; }

    public ProductSyncErrorType ErrorType { get; set; }

    public string ErrorCode { get; set; } = "";

    public string ErrorMessage { get; set; } = "";

    public ProductSyncErrorSeverity Severity { get; set; }

    public bool IsRetryable { get; set; }
}

public enum ProductSyncErrorType
{
    Unknown,
    Validation,
    Connection
}

public enum ProductSyncErrorSeverity
{
    Warning,
    Error
}
