/*
 * Lists six fix kinds; QuarantineFile is zero and so the default value.
 */
namespace Platform.Security;

public enum FixKind
{
    QuarantineFile,
    RestoreFromQuarantine,
    DisableStartupEntry,
    DisableScheduledTask,
    ResetProxy,
    NeedsAdministrator,
}
