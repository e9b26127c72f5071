/*
 * Lists four threat verdicts; Protected is zero, so an unset value reads as Protected.
 */
namespace Platform.Security;

public enum ThreatVerdict
{
    Protected,
    Review,
    AtRisk,
    Unknown,
}
