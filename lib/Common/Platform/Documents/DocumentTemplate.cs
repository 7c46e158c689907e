namespace TorroZo.Common.Platform.Documents;

/// <summary>
/// A template that PDF documents are made from: a merchant's own, or shared (no owner). System
/// templates cannot be deleted.
/// </summary>
public class DocumentTemplate
{
    public DbObjectId Id { get; set; }

    public string Name { get; set; } = "";

    public DbObjectId? OwnerMerchantId { get; set; }

    public PdfDocumentType DocumentType { get; set; }

    public DocumentTemplateStatus Status { get; set; }

    public bool IsSystemTemplate { get; set; }

    public string? Content { get; set; }

    public int UsageCount { get; set; }

    public DateTime? LastUsedUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum PdfDocumentType
{
    Invoice,
    PackingSlip,
    Receipt,
    CreditNote,
    ShippingLabel
}

public enum DocumentTemplateStatus
{
    Draft,
    Active,
    Archived
}
