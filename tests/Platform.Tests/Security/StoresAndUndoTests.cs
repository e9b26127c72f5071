/*
 * Checks the security module's file-backed parts against a temp folder: settings save, load and
 * clamping, the API key store, SystemProcessRunner timeouts and cancellation, and FixEngine apply
 * and undo records for proxy, quarantine and task fixes. Small fakes of the key protector, proxy
 * store, process runner and task switch let each fix's effect be read back directly.
 */
using Platform.Security;

namespace Platform.Tests.Security;

public sealed class StoresAndUndoTests : IDisposable
{
    /// <summary>
    /// There is one temp folder per instance. xUnit builds a new instance for each test, and
    /// Dispose deletes the folder with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("sec-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Settings_round_trip_and_clamp_what_was_typed()
    {
        // The typed minutes load back unchanged, so 0 stays 0. The TimeSpan properties clamp them,
        // so 0 gives 1 minute and 5000 gives 1440.
        new SecuritySettings { PathScanTimeoutMinutes = 0, FullScanTimeoutMinutes = 5000, ReputationEnabled = true,
            ReputationProvider = ReputationProviderKind.VirusTotal }.Save(_dir);
        // The provider is written as its name, not its number.
        Assert.Contains("\"VirusTotal\"", File.ReadAllText(SecuritySettings.FilePath(_dir)));
        var loaded = SecuritySettings.Load(_dir);
        Assert.Equal((true, ReputationProviderKind.VirusTotal, 0), (loaded.ReputationEnabled, loaded.ReputationProvider, loaded.PathScanTimeoutMinutes));
        Assert.Equal((TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1440)), (loaded.PathScanTimeout, loaded.FullScanTimeout));
    }

    [Fact]
    public void A_malformed_settings_file_gives_the_defaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SecuritySettings.FilePath(_dir))!);
        File.WriteAllText(SecuritySettings.FilePath(_dir), "{ not json");
        // A file that is not JSON loads as the defaults, compared by value with a fresh instance.
        Assert.Equal(new SecuritySettings(), SecuritySettings.Load(_dir));
    }

    /// <summary>
    /// Reverses the bytes both ways. Unprotect throws CryptographicException on exactly three
    /// bytes, so a test can plant an unreadable key file.
    /// </summary>
    sealed class Reversing : IKeyProtector
    {
        public byte[] Protect(byte[] data) => [.. data.Reverse()];
        public byte[] Unprotect(byte[] data) => data.Length == 3 ? throw new System.Security.Cryptography.CryptographicException() : [.. data.Reverse()];
    }

    [Fact]
    public void The_key_store_saves_loads_and_removes_a_protected_key()
    {
        var store = new SecurityKeyStore(_dir, new Reversing());
        Assert.Equal("No API key is saved.", store.Describe());
        // Load returns the key with its surrounding spaces and newline trimmed.
        Assert.True(store.Save("  abcd-1234-efgh \n"));
        // The stored file holds the reversed bytes, so the plain key text does not appear in it.
        Assert.DoesNotContain("abcd", File.ReadAllText(Directory.GetFiles(Path.Combine(_dir, "modules")).Single()));
        Assert.Equal("abcd-1234-efgh", store.Load());
        store.Remove();
        Assert.Null(store.Load());
    }

    [Fact]
    public void The_key_store_refuses_what_is_no_key_and_never_throws_on_load()
    {
        var store = new SecurityKeyStore(_dir, new Reversing());
        // A key that is too short, one with spaces, and one of 201 characters are all refused, and
        // nothing is written, not even the modules folder.
        Assert.False(store.Save("short"));
        Assert.False(store.Save("two words here"));
        Assert.False(store.Save(new string('k', 201)));
        Assert.False(Directory.Exists(Path.Combine(_dir, "modules")));
        Directory.CreateDirectory(Path.Combine(_dir, "modules"));
        // Three bytes make Reversing throw, and Load has to return null rather than pass the
        // exception on.
        File.WriteAllBytes(Path.Combine(_dir, "modules", "security-apikey.bin"), [1, 2, 3]);
        Assert.Null(store.Load());
    }

    sealed class Proxy : IProxyStore
    {
        public ProxyValues Values = new(1, "10.0.0.1:8080", "http://wpad/proxy.pac");
        public ProxyValues Read() => Values;
        public void Write(ProxyValues values) => Values = values;
    }

    sealed class Runner(int exitCode) : IProcessRunner
    {
        public Task<ProcessRunResult> RunAsync(string exe, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct) =>
            Task.FromResult(new ProcessRunResult(exitCode, "", null, false, false));
    }

    [Fact]
    public async Task The_runner_ends_a_program_that_runs_past_its_timeout_or_is_cancelled()
    {
        // The shell prints its process id and becomes sleep, so the id is the program's own.
        string[] args = ["-c", "echo $$; exec sleep 30"];
        var runner = new SystemProcessRunner();
        // A 1-second timeout against a 30-second sleep ends as TimedOut. The next run has a
        // minute, but its token cancels after 1 second, so it ends as Cancelled.
        var timedOut = await runner.RunAsync("sh", args, TimeSpan.FromSeconds(1), CancellationToken.None);
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var cancelled = await runner.RunAsync("sh", args, TimeSpan.FromMinutes(1), cancel.Token);
        Assert.Equal((true, false, false, true), (timedOut.TimedOut, timedOut.Cancelled, cancelled.TimedOut, cancelled.Cancelled));
        foreach (var run in new[] { timedOut, cancelled })
        {
            // Output holds the echoed process id. WaitForExit returning true shows the sleep was
            // ended, and GetProcessById throws ArgumentException once the process has exited.
            try { Assert.True(System.Diagnostics.Process.GetProcessById(int.Parse(run.Output)).WaitForExit(5000)); }
            catch (ArgumentException) { } // already gone
        }
    }

    /// <summary>
    /// Disabling always succeeds and reports the earlier state given to the constructor; enabling
    /// only records the path.
    /// </summary>
    sealed class Tasks(bool wasEnabled) : ITaskSwitch
    {
        public List<string> Enabled = [];
        public Task<TaskSwitchResult> DisableAsync(string taskPath, CancellationToken ct) => Task.FromResult(new TaskSwitchResult(true, wasEnabled, ""));
        public Task EnableAsync(string taskPath, CancellationToken ct) { Enabled.Add(taskPath); return Task.CompletedTask; }
    }

    FixEngine Engine(Proxy proxy, int scanExit = 0, ITaskSwitch? tasks = null) => new(_dir, () => true, () => "off",
        new DefenderActions(new Runner(scanExit), () => "MpCmdRun.exe"), null!, tasks!, proxy, TimeSpan.FromMinutes(1), clock: () => new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero));

    [Fact]
    public async Task A_proxy_reset_records_the_old_values_and_undo_puts_them_back_once()
    {
        var proxy = new Proxy();
        var engine = Engine(proxy);
        var fix = new FixCandidate("proxy:user", FixKind.ResetProxy, "THR-012", "Turn off the proxy", "");
        var applied = await engine.ApplyAsync(fix, CancellationToken.None);
        Assert.True(applied.Applied);
        // The reset turns the proxy off and drops the auto-config address, but keeps the server.
        Assert.Equal(new ProxyValues(0, "10.0.0.1:8080", null), proxy.Values);
        var record = Assert.Single(engine.ListUndo());
        Assert.Equal((applied.UndoId, true), (record.Id, record.CanUndo));

        Assert.True((await engine.UndoAsync(record.Id, CancellationToken.None)).Applied);
        Assert.Equal(new ProxyValues(1, "10.0.0.1:8080", "http://wpad/proxy.pac"), proxy.Values);
        Assert.True(Assert.Single(engine.ListUndo()).Undone);
        // The record stays, marked Undone, and a second undo is refused with a message.
        Assert.Equal("This fix was already undone.", (await engine.UndoAsync(record.Id, CancellationToken.None)).Message);
    }

    [Fact]
    public async Task A_quarantine_records_only_how_to_undo_it_by_hand()
    {
        var file = Path.Combine(_dir, "bad.exe");
        File.WriteAllText(file, "x");
        var engine = Engine(new Proxy(), scanExit: 2);
        // With exit code 0 the quarantine is not applied. Both engines use the same folder, so the
        // empty list shows that a failed fix leaves no undo record.
        Assert.False((await Engine(new Proxy(), scanExit: 0).ApplyAsync(FixPlanner.QuarantineFor(file, "THR-006"), CancellationToken.None)).Applied);
        Assert.Empty(engine.ListUndo());

        var applied = await engine.ApplyAsync(FixPlanner.QuarantineFor(file, "THR-006"), CancellationToken.None);
        Assert.True(applied.Applied);
        var record = Assert.Single(engine.ListUndo());
        // With exit code 2 the quarantine is applied, but its record cannot be undone by the
        // engine. Undo returns the ManualQuarantineUndo text instead.
        Assert.False(record.CanUndo);
        var undo = await engine.UndoAsync(record.Id, CancellationToken.None);
        Assert.Equal((false, FixEngine.ManualQuarantineUndo), (undo.Applied, undo.Message));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Undoing_a_task_fix_turns_the_task_on_only_if_it_was_on(bool wasEnabled)
    {
        var tasks = new Tasks(wasEnabled);
        var engine = Engine(new Proxy(), tasks: tasks);
        var applied = await engine.ApplyAsync(new FixCandidate(@"task:\Sync\Job", FixKind.DisableScheduledTask, "THR-009",
            "Turn off scheduled task \"Job\"", "", @"\Sync\Job"), CancellationToken.None);
        Assert.StartsWith("\"\\Sync\\Job\" no longer runs.", applied.Message);
        Assert.True((await engine.UndoAsync(applied.UndoId!, CancellationToken.None)).Applied);
        // Undo turns the task back on only when DisableAsync reported it had been enabled.
        Assert.Equal(wasEnabled ? [@"\Sync\Job"] : [], tasks.Enabled);
    }
}
