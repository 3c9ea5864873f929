/*
 * Fixed-value outcomes of a license check, from active to unreachable.
 */
namespace EvroNex.Viewer.Data;

internal enum LicenseResult
{
    Active = 0,
    Inactive = 1,
    LimitReached = 2,
    Unreachable = 3,
}
