using System.Diagnostics;
using System.IO;
using Platform.Core.Software;
using Platform.Windows;

namespace Platform.App.Services;

public static class SafeLauncher
{
    private static readonly HashSet<string> AllowedUris = new(StringComparer.OrdinalIgnoreCase)
    {
        "windowsdefender:", "ms-settings:windowsupdate", "ms-settings:appsfeatures", "ms-settings:storagesense",
        "ms-settings:backup", "ms-settings:startupapps", "ms-settings:recovery", "ms-settings:optionalfeatures",
    };

    private static readonly HashSet<string> AllowedConsoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "devmgmt.msc", "eventvwr.msc", "services.msc",
    };

    public static void OpenUri(string uri)
    {
        // Exact match only, with case ignored; a settings URI with a query or extra path is
        // rejected.
        if (!AllowedUris.Contains(uri))
        {
            throw new InvalidOperationException("URI not in the allow-list: " + uri);
        }

        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
    }

    public static void OpenConsole(string msc)
    {
        if (!AllowedConsoles.Contains(msc))
        {
            throw new InvalidOperationException("Console not in the allow-list: " + msc);
        }

        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mmc.exe"))
        {
            UseShellExecute = true,
        };
        // The console is pinned to the system directory, so a same-named .msc elsewhere is never
        // loaded.
        psi.ArgumentList.Add(Path.Combine(Environment.SystemDirectory, msc));
        Process.Start(psi)?.Dispose();
    }

    // Opens Explorer with the item selected (or the folder opened), using explorer.exe from the
    // Windows directory.
    public static void RevealInExplorer(string path)
    {
        // The path is made absolute before the existence checks so that both checks and Explorer
        // see the same path.
        var full = Path.GetFullPath(path);
        var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = false,
        };

        if (File.Exists(full))
        {
            // Passed as one argument so a path containing commas or spaces stays whole after
            // /select.
            psi.ArgumentList.Add("/select," + full);
        }
        else if (Directory.Exists(full))
        {
            psi.ArgumentList.Add(full);
        }
        else
        {
            // A path that no longer exists raises an error instead of opening Explorer at a
            // default location.
            throw new FileNotFoundException("Path no longer exists.", full);
        }

        Process.Start(psi)?.Dispose();
    }

    // Open a verdict row in its own app. Packaged entries go through explorer.exe and shell:AppsFolder;
    // Win32 goes to the launcher with its own folder as the working directory; shortcuts are shell-executed.
    public static void LaunchApp(LaunchTarget target)
    {
        switch (target.Kind)
        {
            case LaunchKind.StoreApp:
                // An AppUserModelID, not a path — quote-free and shell-parsed, so anything unusual is a bug
                // in the caller, not a thing to escape around.
                var id = target.Target;
                // These characters are rejected before the id is handed to explorer.exe, since the
                // id is not escaped.
                if (id.IndexOfAny(['"', '\r', '\n', '&', '|', '<', '>']) >= 0)
                {
                    throw new InvalidOperationException("Invalid app identifier.");
                }
                var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
                {
                    UseShellExecute = false
                };
                psi.ArgumentList.Add("shell:AppsFolder\\" + id);
                Process.Start(psi)?.Dispose();
                break;

            case LaunchKind.Executable:
                var exe = Path.GetFullPath(target.Target);
                // A file that exists but does not end in .exe is reported as not found too.
                if (!File.Exists(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileNotFoundException("Launcher not found.", exe);
                }
                Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                })?.Dispose();
                break;

            case LaunchKind.Shortcut:
                var lnk = Path.GetFullPath(target.Target);
                // Shell-execute is a code-execution route, so only shortcuts under a Start Menu folder.
                if (!File.Exists(lnk) || !StartMenu.IsStartMenuShortcut(lnk))
                {
                    throw new InvalidOperationException("Only Start-menu shortcuts can be opened from here.");
                }
                Process.Start(new ProcessStartInfo(lnk) { UseShellExecute = true })?.Dispose();
                break;

            default:
                // Any other kind cannot be launched; the target's own Reason becomes the error
                // message.
                throw new InvalidOperationException(target.Reason);
        }
    }

    // Shell-execute a file on request. EXPLICIT user request only — shell-executing a file is a
    // code-execution route, so callers must confirm first.
    // Resolves the rooted full path and requires it to be an existing file before handing it to the shell.
    public static void OpenFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            throw new FileNotFoundException("File not found.", full);
        }

        // The shell picks the handler by file association, so the caller's confirmation is the
        // only gate.
        Process.Start(new ProcessStartInfo(full) { UseShellExecute = true })?.Dispose();
    }
}
