/*
 * Lists five scan outcomes; Clean is zero, so an unset value reads as Clean.
 */
namespace Platform.Security;

public enum DefenderScanOutcome
{
    Clean,
    ThreatsFound,
    Failed,
    Unavailable,
    Cancelled,
}
