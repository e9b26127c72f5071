/*
 * Disables a scheduled task by its path and enables it again.
 */
namespace Platform.Security;

public interface ITaskSwitch
{
    Task<TaskSwitchResult> DisableAsync(string taskPath, CancellationToken ct);

    Task EnableAsync(string taskPath, CancellationToken ct);
}
