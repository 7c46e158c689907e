namespace TorroZo;

/// <summary>The life-cycle state stored on most entities.</summary>
public enum EntityStatus
{
    Created,
    Pending,
    Active,
    Inactive,
    Deleted,
    Added,
    Alive,
    VerifiedAndActive
}
