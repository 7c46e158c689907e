namespace TorroZo.Enums;

/// <summary>Whether a product is on sale (Active) or withdrawn.</summary>
public enum RecordStatus
{
    Active,
    Inactive
}
