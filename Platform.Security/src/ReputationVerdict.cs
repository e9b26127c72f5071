/*
 * Lists four reputation lookup verdicts; NotKnown is zero, the enum's default value.
 */
namespace Platform.Security;

public enum ReputationVerdict
{
    NotKnown,
    Seen,
    KnownMalicious,
    Failed,
}
