/*
 * A directory record's status; Active, member 0, is the default.
 */
namespace TorroZo.Common.Platform.Directory;

public enum RecordStatus
{
    Active,
    Inactive
}
