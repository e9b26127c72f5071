using System.Collections.Immutable;

namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// One thing that launches at sign-in or runs on a schedule, already decoded from its
/// raw form (quoted paths, <c>rundll32 shell32,#127</c>, a job's destination...).
/// </summary>
/// <param name="Name">What to show - falls back to the file name, never blank.</param>
/// <param name="Command">The launch line as written, for the show-the-command view.</param>
/// <param name="TargetPath">The resolved executable, or null when the command names none.</param>
/// <param name="Publisher">From the target's version info when there is one.</param>
/// <param name="Enabled">False for a run-key entry switched off by the approval blob.</param>
/// <param name="Location">Where it launches from - "HKCU Run", "Autostart folder",
/// "Task Scheduler".</param>
public sealed record StartupRef(
    string Name,
    string Command,
    string? TargetPath,
    string? Publisher,
    bool Enabled,
    string Location);

/// <summary>
/// The startup items of the whole machine, grouped by the program that owns each: an
/// entry "belongs" to the INSTALLED APP whose install location contains its target. This
/// is how an uninstaller knows a Run entry and a startup job belong to one program - and
/// so how it can name them before removing the program.
/// </summary>
public sealed record StartupGroups(
    IReadOnlyDictionary<string, IReadOnlyList<StartupRef>> ByApp,
    IReadOnlyList<StartupRef> Unmatched);
