namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// What the Programs list knows about one program beyond its registration: its size and where that
/// came from, when it was last used, and why its uninstaller cannot run, if it cannot.
/// </summary>
public sealed record ProgramFacts(
    long? SizeBytes,
    SizeSource SizeSource,
    DateTimeOffset? LastUsed,
    LastUsedSource LastUsedSource,
    string? BrokenReason)
{
    /// <summary>
    /// The facts discovery alone gives: the installer's recorded size and the broken-uninstaller
    /// check. The last-used time is filled in later from UserAssist.
    /// </summary>
    public static ProgramFacts From(InstalledApp app, Func<string, bool> fileExists)
        => new(app.EstimatedSizeBytes,
            app.EstimatedSizeBytes.HasValue ? SizeSource.Installer : SizeSource.Unknown,
            null, LastUsedSource.Unknown, BrokenReasonOf(app, fileExists));

    // Store packages are removed by package name (StorePackage), so they never have a broken command.
    private static string? BrokenReasonOf(InstalledApp app, Func<string, bool> fileExists)
    {
        var cmd = app.Uninstall;
        return cmd.Kind switch
        {
            UninstallKind.None => "The installer recorded no uninstall command.",
            UninstallKind.Unparseable => "The recorded uninstall command cannot be read, so it is never run.",
            UninstallKind.Executable when cmd.Executable is { } exe && Path.IsPathRooted(exe) && !fileExists(exe)
                => "The uninstall program is missing: " + exe,
            _ => null,
        };
    }
}
