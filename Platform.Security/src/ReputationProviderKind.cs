/*
 * Lists two reputation services; MalwareBazaar is zero, so settings with no provider set pick it.
 */
namespace Platform.Security;

public enum ReputationProviderKind
{
    MalwareBazaar,
    VirusTotal,
}
