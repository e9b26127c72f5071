using System.ComponentModel;
using System.Diagnostics;
using Platform.Core.Software;
using Platform.Core.Software.Uninstaller;
using Windows.Management.Deployment;

#pragma warning disable CA1416
namespace Platform.Windows;

// Runs an uninstall that was already planned. A plan that cannot run is
// refused here before anything is launched.
//
// Most uninstallers spawn the real one and exit, so the exit code is only
// good news — the decision is the receipt check afterwards. A cancelled UAC
// prompt is error 1223: nothing was changed, and that is said rather than
// shown as a failure.
public sealed class UninstallRunner
{
    /// <summary>
    /// The whole wait is capped at this span; once it passes, the uninstaller is left running and
    /// the outcome reports it as still running rather than finished.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);

    // Some installers hand off to a child process and exit this one early;
    // the child may need a while to finish.
    public static readonly TimeSpan RespawnWait = TimeSpan.FromSeconds(60);

    readonly ApplicationDiscoveryService _discovery;

    public UninstallRunner(ApplicationDiscoveryService discovery)
    {
        _discovery = discovery;
    }

    // A refused plan never launches anything.
    public async Task<UninstallOutcome> RunAsync(
        UninstallPlan plan, bool quiet, CancellationToken ct = default)
    {
        // The first flag is false on every path that launched nothing, so a caller can tell a
        // refusal from a run that ended badly.
        if (!plan.CanRun)
        {
            return new UninstallOutcome(false, null, false, false,
                plan.BlockedReason ?? "Blocked.");
        }

        var app = plan.App;
        int? exit;
        try
        {
            // Microsoft Store apps have nothing to read from a registry key.
            // They are removed through PackageManager, the documented way,
            // by whichever user account this process belongs to — which is
            // the only one the lister could have shown.
            if (plan.Command.Kind == UninstallKind.StorePackage)
            {
                // Cancelling the token stops only the wait on this call; whether Windows abandons
                // a removal already in progress is not decided here.
                var result = await new PackageManager()
                    .RemovePackageAsync(app.PackageFullName!, RemovalOptions.None)
                    .AsTask(ct);
                // A missing error code means the removal succeeded; the
                // error text says why it did not.
                exit = result.ExtendedErrorCode?.HResult ?? 0;
                if (result.ExtendedErrorCode != null)
                {
                    return new UninstallOutcome(true, exit, false, false,
                        "Windows reported an error removing the package: " + result.ErrorText);
                }
            }
            else
            {
                // The exact file and the exact arguments were both provably
                // composed; there is no second place that builds the string.

                // Windows Installer and an uninstaller program are different
                // starts.
                var (start, arguments, refusal) = ResolveStart(plan, quiet, File.Exists);
                if (refusal != null)
                {
                    return new UninstallOutcome(false, null, false, false, refusal);
                }

                // Shell execution is what lets an uninstaller that asks for elevation raise the
                // administrator prompt; a declined prompt surfaces as a Win32Exception caught
                // below.
                var psi = new ProcessStartInfo(start!) { UseShellExecute = true };
                // Each argument is added on its own, so a value holding spaces or quotes reaches
                // the uninstaller as a single argument.
                foreach (var a in arguments!) { psi.ArgumentList.Add(a); }

                using var process = Process.Start(psi)
                    ?? throw new InvalidOperationException("The uninstaller did not start.");
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source fires on either the caller's token or the 30-minute limit;
                // checking ct afterwards tells the two apart.
                cts.CancelAfter(Timeout);
                try
                {
                    await process.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Leave it running. Killing an uninstaller mid-run is
                    // how a machine ends up half-changed — far worse than
                    // waiting. The wording depends on which deadline ended
                    // the wait, because a user who pressed Stop did not
                    // also hit the 30-minute limit.
                    var msg = ct.IsCancellationRequested
                        ? "Stopped waiting. The uninstaller was left running; it was not killed."
                        : "The uninstaller is still running after 30 minutes. It was left running; check it, then refresh the list.";
                    return new UninstallOutcome(true, null, false, false, msg);
                }
                // Only reached once the process has exited, so reading the exit code cannot throw
                // for a process that is still running.
                exit = process.ExitCode;
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // ERROR_CANCELLED (1223) means the administrator prompt was
            // refused, and Windows approved nothing.
            var cancelled = ex is Win32Exception w && w.NativeErrorCode == 1223;
            return new UninstallOutcome(false, null, false, false, cancelled
                ? "Administrator approval was declined, so nothing was changed."
                : "Could not start the uninstaller: " + ex.Message);
        }

        // 1641 (restart initiated) and 3010 (restart required) mean the work
        // succeeded and the app is gone; Windows will finish after a reboot.
        // Checking either way lets a success be reported honestly instead of
        // as "you still have this".
        var restart = exit is 1641 or 3010;
        // Only these three codes earn the polling wait, up to 60 seconds in steps of 3; any other
        // code gets a single check of the list.
        var gone = exit is 0 or 1641 or 3010
            // A success code may come from an installer that handed off to a
            // child and exited, so this waits; the wait ends as soon as the
            // receipt disappears.
            ? await ReceiptBuilder.WaitUntilGoneAsync(
                t => IsGoneAsync(app, t), RespawnWait, TimeSpan.FromSeconds(3), ct, null)
            : await IsGoneAsync(app, ct);

        // A zero code from an installer that hands off and exits is good
        // news, not the decision. Either way the list is the decision.
        var message = gone
            ? (restart
                ? "Removed and verified. Windows asks for a restart to finish."
                : "Removed and verified: the app is no longer in the installed-software list.")
            : (exit is 0 or 1641 or 3010
                ? "The uninstaller reported success, but the app is still listed. It may have been cancelled or may need a restart."
                : $"The uninstaller ended with code {exit} and the app is still listed. Nothing else was changed.");

        return new UninstallOutcome(true, exit, gone, restart, message);
    }

    // The post-run truth, read the same way the list reads it.
    public async Task<bool> IsGoneAsync(InstalledApp app, CancellationToken ct)
    {
        var r = app.Source == AppSource.Store
            ? await _discovery.DiscoverStoreAsync(includeSystemComponents: false, ct)
            : await _discovery.DiscoverDesktopAsync(includeSystemComponents: false, ct);

        // A match on key alone, ignoring case, is enough to count the app as still installed; an
        // empty list means gone.
        return r.Apps.All(a => !a.Key.Equals(app.Key, StringComparison.OrdinalIgnoreCase));
    }

    // Where the process is aimed. msiexec is its own program in System32 —
    // it has no fixed install folder, and a recorded folder of it can
    // belong to a different installer engine.
    internal static (string? Executable, IReadOnlyList<string>? Arguments, string? Refusal)
        ResolveStart(UninstallPlan plan, bool quiet, Func<string, bool> fileExists)
    {
        var arguments = Platform.Core.Software.UninstallPlanner.Arguments(plan, quiet);
        if (plan.Command.Kind == UninstallKind.Msi)
        {
            var msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            if (!fileExists(msiexec))
            {
                // Refusals carry an empty argument list rather than null, so callers never need a
                // null check on it.
                return (null, Array.Empty<string>(),
                    "Windows Installer (msiexec.exe) was not found in the System32 folder.");
            }
            return (msiexec, arguments, null);
        }

        var executable = plan.Command.Executable;
        // A relative path is refused because it would be resolved against the current directory,
        // which could start a different file.
        if (string.IsNullOrEmpty(executable) || !Path.IsPathRooted(executable) || !fileExists(executable))
        {
            return (null, Array.Empty<string>(), "The uninstall program is missing: " + executable);
        }

        // Only an `.exe` is started here; anything else (such as a `.dll`
        // run through rundll32) is left to Windows Settings.
        if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return (null, Array.Empty<string>(),
                "The recorded uninstaller is not an .exe program, so it is not run here. Use Windows Settings > Apps.");
        }
        return (executable, arguments, null);
    }

}
