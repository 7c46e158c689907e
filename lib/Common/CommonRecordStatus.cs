/*
 * A two-value status that marks a record as active or inactive.
 */
namespace TorroZo.Common;

public enum CommonRecordStatus
{
    Active,
    Inactive
}
