/*
 * Maps action ids to ActionInfo entries holding a label and a description. Describe builds a
 * fallback entry for any id not in the map, using the id as both id and label with "Unknown
 * action" as its text.
 */
using Platform.App.ViewModels;

namespace Platform.App.Services;

public static class ActionCatalog
{
    /// <summary>
    /// Each key is repeated as the first constructor argument, so the two must be changed together.
    /// Lookups use the default case-sensitive string comparison, so "restart" would not match.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ActionInfo> All =
        new Dictionary<string, ActionInfo>
        {
            ["OPEN_DISK_INTELLIGENCE"] = new("OPEN_DISK_INTELLIGENCE", "Analyse disk space", "Open Disk Intelligence to see what is using space."),
            ["OPEN_SOFTWARE_MANAGER"] = new("OPEN_SOFTWARE_MANAGER", "Review software", "Open the Software Manager."),
            ["OPEN_WINDOWS_SECURITY"] = new("OPEN_WINDOWS_SECURITY", "Open Windows Security", "Opens the Windows Security app."),
            ["OPEN_WINDOWS_UPDATE"] = new("OPEN_WINDOWS_UPDATE", "Open Windows Update", "Opens Windows Update settings."),
            ["OPEN_DEVICE_MANAGER"] = new("OPEN_DEVICE_MANAGER", "Open Device Manager", "Opens Device Manager to inspect the device."),
            ["REVIEW_EVENTS"] = new("REVIEW_EVENTS", "Open Event Viewer", "Opens Event Viewer to read the full events."),
            ["BACKUP_DATA"] = new("BACKUP_DATA", "Back up your files", "Opens Windows backup settings."),
            ["RESTART"] = new("RESTART", "Restart when convenient", "Save your work and restart from the Start menu. This app never restarts the PC by itself."),
        };

    /// <summary>An unknown action id still gets a safe entry, never a throw.</summary>
    public static ActionInfo Describe(string id) =>
        All.TryGetValue(id, out var a) ? a : new ActionInfo(id, id, "Unknown action");
}
