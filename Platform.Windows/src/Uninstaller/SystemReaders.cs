/*
 * Reads machine state for the uninstaller: listening TCP ports with their owning process ids,
 * installed updates from WMI and the Uninstall registry keys, browser extensions from Edge, Chrome
 * and Firefox profile files, startup entries, and a trace of folders, registry keys, services,
 * scheduled tasks and run entries. The readers built on Task.Run check the cancellation token
 * inside their loops, so cancelling throws instead of returning a partial list. Access and I/O
 * errors are caught per source, so one unreadable location leaves the others in the result. Raw
 * values go to UpdateParser and BrowserExtensionParser to become entries. A trace is taken with
 * CaptureAsync, can be widened with AddFiles, and is later checked item by item with StillPresent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Platform.Core.Software.Uninstaller;
using Platform.Windows;

namespace Platform.Windows.Uninstaller;

/// <summary>TCP listener table.</summary>
internal static class TcpListeners
{
    /// <summary>
    /// Table class 3 asks for listening sockets only, with the owning process id in each row.
    /// </summary>
    const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    const int AF_INET = 2;
    const int AF_INET6 = 23;

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = true)]
    static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

    public static IEnumerable<(int port, int pid)> Read()
    {
        foreach (int family in new[] { AF_INET, AF_INET6 })
        {
            int size = 0;
            // With a null buffer the first call only writes the needed byte count into size; a
            // size of zero or less skips that address family.
            GetExtendedTcpTable(IntPtr.Zero, ref size, true, family, TCP_TABLE_OWNER_PID_LISTENER, 0);
            if (size <= 0) continue;
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            try
            {
                // A non-zero return skips this family's rows; the finally block still frees the
                // buffer.
                if (GetExtendedTcpTable(buffer, ref size, true, family, TCP_TABLE_OWNER_PID_LISTENER, 0) != 0) continue;
                // The table starts with a 4-byte row count, so rows begin at offset 4.
                int rows = System.Runtime.InteropServices.Marshal.ReadInt32(buffer);
                // IPv4 rows are six 4-byte fields (24 bytes, port at 8, pid at 20); IPv6 rows add
                // two 16-byte addresses and two scope ids (56 bytes, port at 20, pid at 52).
                int rowSize = family == AF_INET ? 24 : 56;
                int portOffset = family == AF_INET ? 8 : 20;
                int pidOffset = family == AF_INET ? 20 : 52;
                for (int i = 0; i < rows; i++)
                {
                    IntPtr row = buffer + 4 + i * rowSize;
                    // The port sits in network byte order in the low two bytes. Port 443 is stored
                    // as bytes 01 BB; ReadInt16 gives 0xBB01, the swap gives 0x01BB = 443, and the
                    // mask keeps it positive for ports above 32767.
                    int port = System.Net.IPAddress.NetworkToHostOrder(System.Runtime.InteropServices.Marshal.ReadInt16(row, portOffset)) & 0xffff;
                    int pid = System.Runtime.InteropServices.Marshal.ReadInt32(row, pidOffset);
                    // Because this is an iterator, the buffer is freed only when the caller
                    // finishes or disposes the enumeration.
                    yield return (port, pid);
                }
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
    }
}

/// <summary>WMI hotfixes + 64-bit and 32-bit HKLM \... \Uninstall subtrees + current-user (no HKEY_USERS enumeration),
/// merged. An absent mirror is empty, others still surface.</summary>
public static class UpdateReader
{
    const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public static Task<IReadOnlyList<UpdateEntry>> ReadAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<UpdateEntry>>(() =>
        {
            List<UpdateEntry> fromWmi = [];
            try
            {
                // Only ManagementException is caught below, so a failing WMI query still lets the
                // registry keys be read.
                using var s = new System.Management.ManagementObjectSearcher(
                    "SELECT HotFixID, Description, InstalledOn, InstalledBy FROM Win32_QuickFixEngineering");
                foreach (System.Management.ManagementBaseObject o in s.Get())
                {
                    using (o)
                    {
                        ct.ThrowIfCancellationRequested();
                        string? raw = o["HotFixID"] as string;
                        if (string.IsNullOrWhiteSpace(raw)) continue;
                        string? desc = o["Description"] as string;
                        // The display name is "Description (HotFixID)" when a description exists,
                        // otherwise the bare id.
                        fromWmi.Add(new UpdateEntry(
                            string.IsNullOrWhiteSpace(desc) ? raw : $"{desc} ({raw})",
                            UpdateParser.FindKb(raw), "Windows", ParseWmiDate(o["InstalledOn"] as string),
                            "Windows hotfix (Win32_QuickFixEngineering)"));
                    }
                }
            }
            catch (System.Management.ManagementException) { }

            List<UpdateEntry> fromKeys = [];
            // HKCU is opened in the 64-bit view only; a missing Uninstall key in any view is
            // skipped.
            foreach ((RegistryHive hive, RegistryView view) in new[] {
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
                (RegistryHive.CurrentUser, RegistryView.Registry64) })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(UninstallPath);
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        ct.ThrowIfCancellationRequested();
                        using var sub = uninstall.OpenSubKey(name);
                        if (sub == null) continue;
                        // Value names are matched case-insensitively, so the parser can look up
                        // values whatever their casing.
                        Dictionary<string, object?> values = sub.GetValueNames()
                            .ToDictionary(v => v, v => sub.GetValue(v), StringComparer.OrdinalIgnoreCase);
                        UpdateEntry? entry = UpdateParser.FromUninstallKey(name, values);
                        if (entry != null) fromKeys.Add(entry);
                    }
                }
                catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
            }
            // Entries from both sources go to UpdateParser.Merge, which produces the returned
            // list.
            return UpdateParser.Merge(fromWmi, fromKeys);
        }, ct);

    /// <summary>
    /// InstalledOn is written month first ("3/14/2024") whatever the system culture, so it is tried
    /// in the invariant culture first, then the current one; a value neither accepts yields no date
    /// rather than an error.
    /// </summary>
    static DateOnly? ParseWmiDate(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d)
        || DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out d)
            ? DateOnly.FromDateTime(d) : null;
}

/// <summary>Per-browser extension readers: Chromium Preferences + Extensions/manifest.json
/// (with _locales messages.json for en, en_US and en_GB), Firefox extensions.json.</summary>
public static class BrowserExtensionReader
{
    public static Task<IReadOnlyList<BrowserExtension>> ReadAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<BrowserExtension>>(() =>
        {
            List<BrowserExtension> list = [];
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Edge and Chrome share the Chromium layout; each missing user-data folder simply adds
            // nothing.
            AddChromium(list, BrowserKind.Edge, Path.Combine(local, "Microsoft", "Edge", "User Data"), ct);
            AddChromium(list, BrowserKind.Chrome, Path.Combine(local, "Google", "Chrome", "User Data"), ct);
            try
            {
                string profiles = Path.Combine(appData, "Mozilla", "Firefox", "Profiles");
                if (Directory.Exists(profiles))
                    foreach (string profile in Directory.EnumerateDirectories(profiles))
                    {
                        ct.ThrowIfCancellationRequested();
                        string file = Path.Combine(profile, "extensions.json");
                        if (File.Exists(file))
                            list.AddRange(BrowserExtensionParser.Firefox(Path.GetFileName(profile), ReadSmall(file)));
                    }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // The order is the BrowserKind enum's value order, then the name compared
            // case-insensitively in the current culture.
            return list.OrderBy(x => x.Browser).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }, ct);

    /// <summary>
    /// Share flags allow reading while the browser holds the file open. A missing file throws, so
    /// callers catch it.
    /// </summary>
    static string ReadSmall(string file)
    {
        using FileStream fs = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Files over 20 000 000 bytes are returned as an empty string instead of being read.
        if (fs.Length > 20_000_000) return "";
        using StreamReader reader = new(fs);
        return reader.ReadToEnd();
    }

    static void AddChromium(List<BrowserExtension> list, BrowserKind browser, string userData, CancellationToken ct)
    {
        try
        {
            if (!Directory.Exists(userData)) return;
            // Only the "Default" and "Profile …" folders are scanned as profiles.
            foreach (string profile in Directory.EnumerateDirectories(userData)
                .Where(d => Path.GetFileName(d) == "Default" || Path.GetFileName(d).StartsWith("Profile ", StringComparison.Ordinal)))
            {
                string profileName = Path.GetFileName(profile);
                string prefsFile = Path.Combine(profile, "Preferences");
                // Without a Preferences file the enabled map is empty, and every extension then
                // counts as enabled.
                IReadOnlyDictionary<string, bool> enabled = File.Exists(prefsFile)
                    ? BrowserExtensionParser.ChromiumEnabledStates(SafeRead(prefsFile))
                    : new Dictionary<string, bool>();
                string extRoot = Path.Combine(profile, "Extensions");
                if (!Directory.Exists(extRoot)) continue;
                foreach (string extDir in Directory.EnumerateDirectories(extRoot))
                {
                    ct.ThrowIfCancellationRequested();
                    string id = Path.GetFileName(extDir);
                    // The "Temp" folder under Extensions is not an extension id and is skipped.
                    if (id == "Temp") continue;
                    // Version folders ("1.10.2_0") are compared part by part as numbers (each
                    // padded to ten digits), so the highest version is taken as newest.
                    string? newest = Directory.EnumerateDirectories(extDir)
                        .OrderByDescending(d => System.Text.RegularExpressions.Regex.Replace(
                            Path.GetFileName(d).Split('_')[0], @"\d+", m => m.Value.PadLeft(10, '0')), StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault();
                    string? manifest = newest == null ? null : Path.Combine(newest, "manifest.json");
                    // An extension folder with no version folder, or no manifest in the newest
                    // one, is skipped.
                    if (manifest == null || !File.Exists(manifest)) continue;
                    BrowserExtension? e = BrowserExtensionParser.Chromium(
                        browser, profileName, id, SafeRead(manifest),
                        key =>
                        {
                            // Locales are tried in this order, and the first message file that has
                            // the key wins; a callback that finds none returns null.
                            foreach (string locale in new[] { "en", "en_US", "en_GB" })
                            {
                                string f = Path.Combine(newest!, "_locales", locale, "messages.json");
                                if (File.Exists(f)) { string? v = BrowserExtensionParser.LocaleMessage(SafeRead(f), key); if (v != null) return v; }
                            }
                            return null;
                        },
                        !enabled.TryGetValue(id, out bool en) || en);
                    if (e != null) list.Add(e);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Read errors become an empty string, which is what the parser receives for an unreadable
    /// file.
    /// </summary>
    static string SafeRead(string file)
    {
        try { return ReadSmall(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Full path of the concrete browser executable, resolved via App Paths.</summary>
    public static string? BrowserExe(BrowserKind b)
    {
        // Any kind other than Edge or Chrome resolves to firefox.exe.
        string exe = b switch { BrowserKind.Edge => "msedge.exe", BrowserKind.Chrome => "chrome.exe", _ => "firefox.exe" };
        // HKLM is checked before HKCU, so a machine-wide registration wins.
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using RegistryKey? k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                // The key's default value is accepted only if it names the same executable and the
                // file exists.
                if (k?.GetValue(null) is string p && p.EndsWith(exe, StringComparison.OrdinalIgnoreCase) && File.Exists(p)) return p;
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException) { }
        }
        return null;
    }
}

/// <summary>Startup enablement reader, via Platform.Windows.StartupInventory.</summary>
public static class StartupRefs
{
    /// <summary>
    /// Any location other than the first four maps to "Startup folder (all users)".
    /// </summary>
    public static async Task<IReadOnlyList<StartupRef>> ReadAsync(CancellationToken ct = default) =>
        (await new StartupInventory(new SignatureVerifier()).ReadAsync(ct)).Select(i => new StartupRef(
            i.Name, i.Command, i.TargetPath, i.Publisher, i.Enabled,
            i.Location switch { StartupLocation.RunHkcu => "Run (this user)", StartupLocation.RunHklm64 => "Run (all users)",
                StartupLocation.RunHklm32 => "Run (all users, 32-bit)", StartupLocation.StartupFolderUser => "Startup folder (this user)",
                _ => "Startup folder (all users)" })).ToList();
}

/// <summary>Trace collector: folders two levels under Program Files and one level under %ProgramData% and
/// Local/Roaming AppData, registry keys two levels under HKCU\Software and HKLM\SOFTWARE, plus services,
/// scheduled tasks and run entries. Metadata only; reparse points are neither followed nor listed.</summary>
public static class TraceCollector
{
    public static Task<FootprintSnapshot> CaptureAsync(string label, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            List<FootprintItem> items = [];
            // An empty folder path from GetFolderPath makes AddFolders return without adding
            // anything.
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                AddFolders(Environment.GetFolderPath(sf), 2, items, ct);
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
                AddFolders(Environment.GetFolderPath(sf), 1, items, ct);
            AddKeys(RegistryHive.CurrentUser, "HKCU", @"Software", 2, items, ct);
            AddKeys(RegistryHive.LocalMachine, "HKLM", @"SOFTWARE", 2, items, ct);
            // The 32-bit branch is walked on its own here, because AddKeys does not descend into
            // WOW6432Node.
            AddKeys(RegistryHive.LocalMachine, "HKLM", @"SOFTWARE\WOW6432Node", 2, items, ct);
            foreach (ServiceEntry s in ServiceRegistry.Read())
                items.Add(new FootprintItem(FootprintKind.Service, s.Name, s.Display + " · " + s.ImagePath));
            foreach ((string name, string cmd) in TaskReader.Read())
                items.Add(new FootprintItem(FootprintKind.ScheduledTask, name, cmd));
            foreach (RunEntry r in RunEntries.Read())
                items.Add(new FootprintItem(FootprintKind.RunEntry, r.Id, r.Command));
            // Every snapshot starts untruncated; only AddFiles can set the flag.
            return new FootprintSnapshot("trace-system", label, "trace-system", DateTimeOffset.UtcNow, items, false);
        }, ct);

    /// <summary>
    /// Whether a traced item is still on the machine, asked of the same reader that recorded it,
    /// so the ids compare as written. Shortcuts and unknown kinds count as gone unless the file
    /// is there.
    /// </summary>
    public static bool StillPresent(FootprintItem item) => item.Kind switch
    {
        FootprintKind.Folder => Directory.Exists(item.Id),
        FootprintKind.RegistryKey => RegKeys.KeyExists(item.Id),
        FootprintKind.Service => ServiceRegistry.Read().Any(s => s.Name.Equals(item.Id, StringComparison.OrdinalIgnoreCase)),
        FootprintKind.ScheduledTask => TaskReader.Read().Any(t => t.Name.Equals(item.Id, StringComparison.OrdinalIgnoreCase)),
        FootprintKind.RunEntry => RunEntries.Read().Any(r => r.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase)),
        _ => File.Exists(item.Id),
    };

    /// <summary>Adds the files below each traced folder, capped at 20 000; reparse points are skipped.</summary>
    public static FootprintSnapshot AddFiles(FootprintSnapshot trace)
    {
        List<FootprintItem> items = [.. trace.Items];
        // If the trace is already truncated, the while loop never runs and no files are added.
        bool truncated = trace.Truncated;
        int count = 0;
        // The folder list is copied first because items grows while files are added. A traced
        // folder inside another is walked as its own root only, so each file is listed once.
        List<string> folders = trace.Items.Where(i => i.Kind == FootprintKind.Folder).Select(i => i.Id).ToList();
        HashSet<string> roots = new(folders, StringComparer.OrdinalIgnoreCase);
        foreach (string root in folders)
        {
            Stack<string> st = new([root]);
            while (st.Count > 0 && !truncated)
            {
                string d = st.Pop();
                try
                {
                    foreach (FileSystemInfo e in new DirectoryInfo(d).EnumerateFileSystemInfos())
                    {
                        if (e.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                        // Counting stops once the count passes MaxFiles, so at most MaxFiles files
                        // are added. The break leaves only this folder, and the while condition
                        // then ends this root and every later one.
                        if (e is FileInfo f) { if (++count > FootprintSnapshot.MaxFiles) { truncated = true; break; } items.Add(new FootprintItem(FootprintKind.File, f.FullName, null, f.Length)); }
                        else if (!roots.Contains(e.FullName)) st.Push(e.FullName);
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
            }
        }
        return trace with { Items = items, Truncated = truncated };
    }

    /// <summary>
    /// Depth counts levels of listed folders. Depth 2 under Program Files lists Program Files\A and
    /// Program Files\A\B, but nothing deeper.
    /// </summary>
    static void AddFolders(string root, int depth, List<FootprintItem> items, CancellationToken ct)
    {
        if (root.Length == 0 || !Directory.Exists(root)) return;
        void Walk(string dir, int d)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each Walk call has its own try, so an unreadable child loses only its own
                // subtree; an error in the middle of an enumeration drops that folder's remaining
                // siblings.
                foreach (DirectoryInfo c in new DirectoryInfo(dir).EnumerateDirectories())
                {
                    // Reparse points are neither listed nor descended into.
                    if (c.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                    items.Add(new FootprintItem(FootprintKind.Folder, c.FullName));
                    if (d > 1) Walk(c.FullName, d - 1);
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException) { }
        }
        Walk(root, depth);
    }

    static void AddKeys(RegistryHive hive, string label, string sub, int depth, List<FootprintItem> items, CancellationToken ct)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            void Walk(string path, int d)
            {
                ct.ThrowIfCancellationRequested();
                using RegistryKey? k = root.OpenSubKey(path);
                if (k == null) return;
                foreach (string name in k.GetSubKeyNames())
                {
                    string child = path + "\\" + name;
                    items.Add(new FootprintItem(FootprintKind.RegistryKey, label + "\\" + child));
                    // Classes, Microsoft and WOW6432Node are still listed at their own level, but
                    // their subkeys are not walked.
                    if (d > 1 && !name.Equals("Classes", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("Microsoft", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)) Walk(child, d - 1);
                }
            }
            Walk(sub, depth);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
