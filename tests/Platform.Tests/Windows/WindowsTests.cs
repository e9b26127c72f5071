/*
 * Tests Windows helpers against a temporary folder. The helpers covered are the quarantine store,
 * trace file expansion, folder sizing, registry path splitting, crash explanations and the helper
 * client. xUnit builds a new instance for each test, so each test gets its own uniquely named
 * directory, and Dispose deletes that directory with everything under it.
 */
using Microsoft.Win32;
using Platform.Broker.Contracts;
using Platform.Core.Software.Uninstaller;
using Platform.Windows;
using Platform.Windows.Uninstaller;

namespace Platform.Tests.Windows;

public sealed class WindowsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("win-tests-").FullName;
    private readonly string _windows;

    /// <summary>
    /// The shown tests never create this Windows folder under the temp directory and only pass it
    /// to Move.
    /// </summary>
    public WindowsTests() => _windows = Path.Combine(_dir, "Windows");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Creates apps/&lt;name&gt;/bin/app.dll holding the five bytes "12345". The size test counts
    /// those bytes.
    /// </summary>
    private string AppFolder(string name)
    {
        var app = Path.Combine(_dir, "apps", name);
        Directory.CreateDirectory(Path.Combine(app, "bin"));
        File.WriteAllText(Path.Combine(app, "bin", "app.dll"), "12345");
        return app;
    }

    [Fact]
    public void Quarantine_moves_lists_and_restores_a_folder()
    {
        var app = AppFolder("App");
        var store = new QuarantineStore(Path.Combine(_dir, "quarantine"));

        var record = store.Move(app, "App", _windows);

        Assert.False(Directory.Exists(app));
        var listed = Assert.Single(store.List());
        Assert.Equal(record, listed);
        Assert.Equal(app, listed.OriginalPath);
        // The quarantined copy keeps the same layout, so bin/app.dll sits under StoredPath.
        Assert.True(File.Exists(Path.Combine(listed.StoredPath, "bin", "app.dll")));

        // After Restore the file is back at OriginalPath and the record is gone from List.
        store.Restore(listed);

        Assert.Equal("12345", File.ReadAllText(Path.Combine(app, "bin", "app.dll")));
        Assert.Empty(store.List());
    }

    [Fact]
    public void Quarantine_restore_refuses_a_record_that_points_outside_the_store()
    {
        var app = AppFolder("App");
        var store = new QuarantineStore(Path.Combine(_dir, "quarantine"));
        var record = store.Move(app, "App", _windows);
        var elsewhere = AppFolder("Other");

        // The with-expressions forge two bad records: one with a StoredPath outside the store and
        // one with an Id that contains a parent-directory step. Both must throw and move nothing,
        // so the other folder stays, the app stays absent and the real record is still listed.
        Assert.Throws<InvalidOperationException>(() => store.Restore(record with { StoredPath = elsewhere }));
        Assert.Throws<InvalidOperationException>(() => store.Restore(record with { Id = "../x" }));
        Assert.True(Directory.Exists(elsewhere));
        Assert.False(Directory.Exists(app));
        Assert.Single(store.List());
    }

    [Fact]
    public void Quarantine_protects_every_account_folder_under_the_profiles_root()
    {
        // The profiles root is the parent of the current user's profile. Each account folder
        // directly under it must appear in ProtectedFolders as exactly the same string.
        var profiles = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))!;
        var protectedFolders = QuarantineStore.ProtectedFolders().ToList();

        Assert.All(Directory.GetDirectories(profiles), account => Assert.Contains(account, protectedFolders));
    }

    [Fact]
    public void Trace_files_are_listed_once_when_a_folder_and_its_subfolder_are_both_traced()
    {
        var app = AppFolder("App");
        // Both traced folders contain app.dll: it sits under apps and also under its child App.
        var trace = new FootprintSnapshot("trace:x", "App", "trace", DateTimeOffset.UtcNow,
            [new(FootprintKind.Folder, Path.Combine(_dir, "apps")), new(FootprintKind.Folder, app)], false);

        // AddFiles adds File items for files under traced folders. Single proves that app.dll
        // appears once, with its full path as Id.
        var files = TraceCollector.AddFiles(trace).Items.Where(i => i.Kind == FootprintKind.File).ToList();

        Assert.Equal(Path.Combine(app, "bin", "app.dll"), Assert.Single(files).Id);
    }

    [Fact]
    public async Task Folder_size_counts_every_file_below_the_folder()
    {
        var app = AppFolder("App");
        File.WriteAllText(Path.Combine(app, "readme.txt"), "123");

        // The tuple is (bytes, files, undercount). It holds 5 bytes of app.dll plus 3 of
        // readme.txt, which gives 8 bytes in 2 files.
        Assert.Equal((8L, 2, false), await FolderSize.MeasureAsync(app, default));
        // A folder that cannot be read is reported as an undercount, not as empty.
        Assert.Equal((0L, 0, true), await FolderSize.MeasureAsync(Path.Combine(_dir, "missing"), default));
    }

    [Fact]
    public void Registry_paths_split_into_hive_and_sub_key_for_short_and_long_roots()
    {
        // The short HKCU root is accepted and the trailing backslash is dropped. The long root
        // matches regardless of case.
        Assert.Equal((RegistryHive.CurrentUser, @"Software\Vendor"), RegKeys.Split(@"HKCU\Software\Vendor\"));
        Assert.Equal((RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\X"),
            RegKeys.Split(@"hkey_local_machine\SOFTWARE\WOW6432Node\X"));
        // A bare root gives an empty sub-key. A path with no root prefix gives nulls for both
        // parts.
        Assert.Equal((RegistryHive.Users, ""), RegKeys.Split("HKU"));
        Assert.Equal((null, null), RegKeys.Split(@"Software\Vendor"));
    }

    [Fact]
    public void Crash_explanation_names_the_exception_and_where_the_fault_lies()
    {
        // Only the faulting module and the exception code vary. The program path is app.exe.
        static CrashRecord Crash(string module, string code) =>
            new(DateTimeOffset.Now, "app.exe", "1.0", module, code, @"C:\App\app.exe");

        var core = CrashInvestigator.Explain(Crash("ntdll.dll", "0xC0000005"));
        Assert.StartsWith("Access violation", core);
        Assert.Contains("Windows core library", core);
        // The unrecognised code is echoed as given. APP.EXE still matches app.exe, so the program
        // itself is blamed.
        Assert.Equal("Exception code 0x12345678. The fault is inside the program itself: update or reinstall it.",
            CrashInvestigator.Explain(Crash("APP.EXE", "0x12345678")));
        // Any other module is named in the explanation as something the program loaded.
        Assert.EndsWith("The fault is in plugin.dll, which may be a plug-in, driver helper or add-in loaded by the program.",
            CrashInvestigator.Explain(Crash("plugin.dll", "0xe0434352")));
    }

    [Fact]
    public async Task Helper_client_refuses_to_start_from_the_test_folder()
    {
        // From the test output folder the helper client must report itself unavailable, and even a
        // Ping must throw instead of starting it.
        Assert.False(BrokerClient.Available);

        using var client = new BrokerClient();
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.SendAsync(new BrokerRequest(BrokerOperation.Ping), default));
    }
}
