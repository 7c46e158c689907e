namespace TorroZo.Common.Platform.Documents;

/// <summary>One PDF generation job and how it ended.</summary>
public class PdfGenerationResult
{
    public DbObjectId Id { get; set; }

    public string JobId { get; set; } = "";

    public string? CorrelationId { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public DbObjectId? DocumentTemplateId { get; set; }

    public PdfGenerationStatus Status { get; set; }

    public DateTime StartedAtUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    public long DurationMs { get; set; }

    public long? FileSizeBytes { get; set; }

    public string? ErrorMessage { get; set; }
}

public enum PdfGenerationStatus
{
    Pending,
    Processing,
    Completed,
    Failed,
    DeadLettered
}

/// <summary>Counts of the jobs started in a period; duration and size are of the completed ones.</summary>
public class PdfGenerationStatistics
{
    public int TotalJobs { get; set; }

    public int CompletedJobs { get; set; }

    public int FailedJobs { get; set; }

    public int DeadLetteredJobs { get; set; }

    public double AverageDurationMs { get; set; }

    public long TotalFileSizeBytes { get; set; }
}
