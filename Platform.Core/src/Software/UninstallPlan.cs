namespace Platform.Core.Software;

/// <summary>
/// The plan for removing one application, per the core's remove-then-verify rule: a previewable,
/// step-by-step plan whose result is re-read from the operating system rather than trusted from the
/// uninstaller's exit code. This only builds the plan; running it and re-reading the result
/// are separate steps, so the plan can be shown before anything runs.
/// </summary>
public sealed record UninstallPlan(
    InstalledApp App,
    UninstallCommand Command,
    bool CanRun,
    string? BlockedReason,
    bool MayNeedAdmin,
    bool QuietAvailable,
    IReadOnlyList<string> Steps,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Only builds the plan. A blocked plan has no steps, so the preview never offers anything to run.
/// </summary>
public static class UninstallPlanner
{
    /// <summary>Builds the removal plan for an application. <paramref name="quiet"/> asks for the app's own silent option.</summary>
    public static UninstallPlan Plan(InstalledApp app, bool quiet)
    {
        UninstallCommand cmd = app.Uninstall;
        var warnings = new List<string>();
        string? blocked = null;

        // The checks run in order and the first match wins, so the user sees one blocking reason.
        if (app.IsSystemComponent)
        {
            blocked = "This is a system component. Removing it can break Windows or other programs, "
                + "so it is not offered here.";
        }
        else if (app.Name.Contains("Windows Platform", StringComparison.OrdinalIgnoreCase))
        {
            blocked = "This is the platform itself. Remove it from Windows Settings > Apps.";
        }
        else if (cmd.Kind == UninstallKind.None)
        {
            blocked = "The installer recorded no uninstall command. Use the vendor's own removal tool "
                + "or Windows Settings > Apps.";
        }
        else if (cmd.Kind == UninstallKind.Unparseable)
        {
            blocked = "The recorded uninstall command contains characters that are never passed to a shell, "
                + "so it was not run. Use Windows Settings > Apps.";
        }

        // Uses the vendor's own silent command when asked and when it parses as something run directly:
        // a quieter run is worth less than handing an unparsed string to a shell.
        bool quietApplied = false;
        // Starts as the recorded command and is swapped only for a silent command that parses to
        // Executable or Msi, so an Unparseable silent string is never used.
        UninstallCommand runCmd = cmd;
        if (blocked == null && cmd.Kind == UninstallKind.Executable && quiet
            && !string.IsNullOrWhiteSpace(app.QuietUninstallString))
        {
            var q = UninstallCommandParser.Parse(app.QuietUninstallString);
            if (q.Kind is UninstallKind.Executable or UninstallKind.Msi)
            {
                runCmd = q;
            }
        }
        // Computed apart from the swap above, from the recorded command and the silent string
        // only.
        bool useQuiet = cmd.Kind == UninstallKind.Executable && !string.IsNullOrWhiteSpace(app.QuietUninstallString)
            && UninstallCommandParser.Parse(app.QuietUninstallString).Kind is UninstallKind.Executable or UninstallKind.Msi;
        if (useQuiet)
        {
            quietApplied = true;
        }

        // Windows Installer removals can always run silently, since their switches are supplied here.
        if (cmd.Kind == UninstallKind.Msi)
        {
            // Set for every Msi command, whatever the quiet request.
            quietApplied = true;
        }

        // A missing or relative uninstaller path is refused before anything runs.
        if (blocked == null && runCmd.Kind == UninstallKind.Executable
            && (runCmd.Executable == null || !Path.IsPathRooted(runCmd.Executable)))
        {
            blocked = "The uninstall program path is not an absolute path, so it is not run.";
        }

        // Matches a case-insensitive substring of the display name, so any name containing an
        // entry counts.
        if (SharedRuntimes.Any(r => app.Name.Contains(r, StringComparison.OrdinalIgnoreCase)))
        {
            warnings.Add("This looks like a shared runtime. Other programs may need it; "
                + "removing it can stop them starting.");
        }
        // A missing publisher counts as no match. Store apps are left out of this warning.
        if ((app.Publisher?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ?? false)
            && app.Source != AppSource.Store)
        {
            warnings.Add("Published by Microsoft. Check that nothing you use depends on it.");
        }
        if (app.InstallLocation == null)
        {
            warnings.Add("The installer did not record an install folder, so the leftover scan can only "
                + "look for folders named like the app.");
        }

        // Only machine-wide and hidden Windows Installer entries flag admin. Per-user and Store
        // installs do not.
        bool mayNeedAdmin = app.Source is AppSource.ArpMachine64 or AppSource.ArpMachine32 or AppSource.MsiHidden;

        var steps = new List<string>();
        if (blocked == null)
        {
            // In the default arm, ReferenceEquals tells whether the silent command replaced the
            // recorded one.
            steps.Add(runCmd.Kind switch
            {
                UninstallKind.Msi => "Run Windows Installer to remove product " + runCmd.MsiProductCode
                    + (quiet ? " silently (/qn /norestart)." : " with its own screens (/x /norestart)."),
                UninstallKind.StorePackage => "Remove the Store package " + app.PackageFullName + " for the current user.",
                _ => ("Run the program's own uninstaller: " + runCmd.Executable + " "
                  + string.Join(' ', runCmd.Arguments)).TrimEnd()
                  + (ReferenceEquals(runCmd, cmd) ? "." : " (the installer's silent option)."),
            });
            if (mayNeedAdmin)
            {
                steps.Add("Windows will ask for administrator approval (UAC) if the uninstaller needs it.");
            }
            steps.Add("Re-read the installed-software list to confirm the app is really gone "
                + "(the exit code alone is not trusted).");
            steps.Add("Scan for leftover folders and list them. Nothing is deleted: you choose what to move "
                + "to quarantine, and it can be restored.");
        }

        // Warnings are returned even when blocked, so the user still sees them next to the reason.
        return new UninstallPlan(app, runCmd, blocked == null, blocked, mayNeedAdmin, quietApplied, steps, warnings);
    }

    /// <summary>The arguments the runner will pass, for showing the user a preview. Never shell-interpreted.</summary>
    public static IReadOnlyList<string> Arguments(UninstallPlan plan, bool quiet)
    {
        UninstallCommand c = plan.Command;
        if (c.Kind == UninstallKind.Msi)
        {
            // Built here from the product code, never from the recorded string. For example, quiet
            // gives four arguments: "/x", the code, "/qn", "/norestart". The code is taken as
            // present for the Msi kind.
            return quiet ? new[] { "/x", c.MsiProductCode!, "/qn", "/norestart" }
                         : new[] { "/x", c.MsiProductCode!, "/norestart" };
        }
        // Executable arguments go through as parsed, one entry per argument.
        return c.Arguments;
    }

    /// <summary>
    /// The trailing space in "Java " matches only names where another word follows.
    /// </summary>
    private static readonly string[] SharedRuntimes =
    {
        "Visual C++", "Microsoft .NET", ".NET Runtime", ".NET Desktop Runtime", "ASP.NET Core",
        "WebView2", "DirectX", "Windows Desktop Runtime", "Java(TM)", "Java ",
    };
}
