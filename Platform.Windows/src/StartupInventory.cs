using Microsoft.Win32;

namespace Platform.Windows;

using Platform.Core.Monitoring;
using Platform.Core.Software.Uninstaller;

/// <summary>
/// The sign-in start-up list as Task Manager shows it: the Run keys of the user and of the machine
/// (both registry views) and the user and common Startup folders, each with the on/off state
/// Explorer keeps under <c>…\Explorer\StartupApproved</c>. Reading changes nothing; the two static
/// methods switch a per-user item through that same approval value, never by deleting the entry.
/// </summary>
public sealed class StartupInventory(SignatureVerifier signatures)
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public Task<IReadOnlyList<StartupItem>> ReadAsync(CancellationToken ct) => Task.Run<IReadOnlyList<StartupItem>>(() =>
    {
        var items = new List<StartupItem>();
        foreach (var (hive, view, location) in new[]
        {
            (RegistryHive.CurrentUser, RegistryView.Registry64, StartupLocation.RunHkcu),
            (RegistryHive.LocalMachine, RegistryView.Registry64, StartupLocation.RunHklm64),
            (RegistryHive.LocalMachine, RegistryView.Registry32, StartupLocation.RunHklm32),
        })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var run = root.OpenSubKey(RunPath);
                if (run is null)
                {
                    continue;
                }
                foreach (var name in run.GetValueNames())
                {
                    ct.ThrowIfCancellationRequested();
                    // The unnamed default value and non-text data launch nothing.
                    if (name.Length == 0 || run.GetValue(name) is not string command)
                    {
                        continue;
                    }
                    // A bare program name ("rundll32.exe …") is found in the system folder.
                    var target = Footprints.CommandTarget(command);
                    if (target is not null && !Path.IsPathFullyQualified(target)
                        && File.Exists(Path.Combine(Environment.SystemDirectory, target)))
                    {
                        target = Path.Combine(Environment.SystemDirectory, target);
                    }
                    items.Add(Build(name, command, target, location, name));
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // An unreadable key drops only its own entries.
            }
        }

        foreach (var (folder, location) in new[]
        {
            (Environment.SpecialFolder.Startup, StartupLocation.StartupFolderUser),
            (Environment.SpecialFolder.CommonStartup, StartupLocation.StartupFolderCommon),
        })
        {
            var path = Environment.GetFolderPath(folder);
            if (path.Length == 0 || !Directory.Exists(path))
            {
                continue;
            }
            try
            {
                foreach (var file in Directory.EnumerateFiles(path))
                {
                    ct.ThrowIfCancellationRequested();
                    var fileName = Path.GetFileName(file);
                    // Explorer's folder settings file is not a start-up item.
                    if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var target = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? StartMenu.Target(file) : file;
                    items.Add(Build(Path.GetFileNameWithoutExtension(file), file, target, location, fileName));
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
        }

        return items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }, ct);

    private StartupItem Build(string name, string command, string? target, StartupLocation location, string approvedName)
    {
        var (hive, sub) = Approved(location);
        var enabled = IsEnabled(Read(hive, sub, approvedName));

        var signature = target is not null && File.Exists(target) ? signatures.Verify(target) : SignatureInfo.NotChecked;
        string? publisher = signature.State == SignatureState.Valid ? signature.Signer : null;
        if (publisher is null && target is not null && File.Exists(target))
        {
            // Unsigned files may still name their maker in the version resource.
            publisher = System.Diagnostics.FileVersionInfo.GetVersionInfo(target).CompanyName is { Length: > 0 } company ? company : null;
        }

        var category = target is null || !File.Exists(target) ? "Target missing"
            : signature.IsMicrosoft ? "Microsoft"
            : signature.State == SignatureState.Valid ? "Signed"
            : signature.State == SignatureState.Invalid ? "Signature not valid"
            : signature.State == SignatureState.Unsigned ? "Unsigned"
            : "Not checked";

        var perUser = location is StartupLocation.RunHkcu or StartupLocation.StartupFolderUser;
        var note = perUser
            ? "Switched on or off for this user only, the same way Task Manager does; the entry itself is kept."
            : "Starts for every user; switching it needs administrator rights, so use Task Manager's Startup apps.";
        return new StartupItem(name, command, target, publisher, enabled, location, category, perUser, note);
    }

    /// <summary>
    /// Writes the per-user approval value (the first byte 2 = on, 3 = off, then the time it was
    /// switched off) and returns the value it replaced, or null when there was none.
    /// </summary>
    /// <exception cref="InvalidOperationException">The item is not a per-user entry.</exception>
    public static byte[]? SetUserItemEnabled(StartupItem item, bool enabled)
    {
        var sub = UserApproved(item);
        using var key = Registry.CurrentUser.CreateSubKey(sub, writable: true);
        var name = ApprovedName(item);
        var before = key.GetValue(name) as byte[];
        var data = new byte[12];
        data[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled)
        {
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        }
        key.SetValue(name, data, RegistryValueKind.Binary);
        return before;
    }

    /// <summary>Puts back the approval value <see cref="SetUserItemEnabled"/> replaced; null removes it.</summary>
    /// <exception cref="InvalidOperationException">The item is not a per-user entry.</exception>
    public static void RestoreUserItem(StartupItem item, byte[]? before)
    {
        var sub = UserApproved(item);
        using var key = Registry.CurrentUser.CreateSubKey(sub, writable: true);
        if (before is null)
        {
            key.DeleteValue(ApprovedName(item), throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(ApprovedName(item), before, RegistryValueKind.Binary);
        }
    }

    private static string UserApproved(StartupItem item) => item.Location switch
    {
        StartupLocation.RunHkcu or StartupLocation.StartupFolderUser => Approved(item.Location).Sub,
        _ => throw new InvalidOperationException(
            $"\"{item.Name}\" starts for every user; only this user's own start-up entries are switched here."),
    };

    /// <summary>Run values are approved under their value name, folder items under their file name.</summary>
    private static string ApprovedName(StartupItem item) =>
        item.Location is StartupLocation.StartupFolderUser or StartupLocation.StartupFolderCommon
            ? Path.GetFileName(item.Command)
            : item.Name;

    private static (RegistryHive Hive, string Sub) Approved(StartupLocation location) => location switch
    {
        StartupLocation.RunHkcu => (RegistryHive.CurrentUser, ApprovedPath + "Run"),
        StartupLocation.RunHklm64 => (RegistryHive.LocalMachine, ApprovedPath + "Run"),
        StartupLocation.RunHklm32 => (RegistryHive.LocalMachine, ApprovedPath + "Run32"),
        StartupLocation.StartupFolderUser => (RegistryHive.CurrentUser, ApprovedPath + "StartupFolder"),
        _ => (RegistryHive.LocalMachine, ApprovedPath + "StartupFolder"),
    };

    private static byte[]? Read(RegistryHive hive, string sub, string name)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(sub);
            return key?.GetValue(name) as byte[];
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>No approval value means on; otherwise an even first byte is on and an odd one off.</summary>
    private static bool IsEnabled(byte[]? approved) => approved is not { Length: > 0 } || (approved[0] & 1) == 0;
}
