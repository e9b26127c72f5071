/*
 * Disables a startup entry by name and location, and restores it from a before-state passed as
 * Base64 text.
 */
namespace Platform.Security;

public interface IStartupSwitch
{
    Task<StartupSwitchResult> DisableAsync(string name, string location, CancellationToken ct);

    Task RestoreAsync(string name, string location, string beforeBase64, CancellationToken ct);
}
