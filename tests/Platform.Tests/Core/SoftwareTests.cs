/*
 * Tests the path from an uninstall registry record to an uninstall command and on to the leftovers
 * that removal might leave behind. AppRecordParser builds InstalledApp records, UninstallPlanner
 * and ProgramFacts decide whether the recorded command can run, and LeftoverScanner,
 * RegistryLeftoverRules, LeftoverRules and InstallTrace propose folders, keys, services, tasks,
 * shortcuts and values with a confidence and a removal route. Two LeftoverConfidence enums live in
 * different namespaces, hence the S and U aliases. The file-system and registry lookups are passed
 * in as lambdas.
 */
using Platform.Core.Software;
using Platform.Core.Software.Uninstaller;
using SConfidence = Platform.Core.Software.LeftoverConfidence;
using UConfidence = Platform.Core.Software.Uninstaller.LeftoverConfidence;

namespace Platform.Tests.Core;

public class SoftwareTests
{
    /// <summary>
    /// The product code in upper case; one test passes it lower-cased as a key name to show how
    /// case is handled.
    /// </summary>
    const string Guid = "{12345678-ABCD-ABCD-ABCD-1234567890AB}";

    /// <summary>
    /// Defaults describe a machine-wide 64-bit entry with an install folder and a publisher but no
    /// uninstall command, which tests then fill in with `with` or named arguments.
    /// </summary>
    static InstalledApp App(string name = "Vendor Tool", string? location = @"C:\Program Files\Vendor Tool", string? uninstall = null,
        string? quiet = null, string? publisher = "Vendor Ltd", string key = "ArpMachine64:Tool", AppSource source = AppSource.ArpMachine64) =>
        new(key, name, publisher, "1.0", null, location, null, source, uninstall, quiet, null, false);

    [Fact]
    public void An_uninstall_record_becomes_an_installed_app()
    {
        // The raw values mimic messy registry data: a name padded with a space and a NUL, a quoted
        // install path, a size in KB as an int, and an /I switch in the uninstall string.
        var app = AppRecordParser.FromUninstallKey(Guid.ToLowerInvariant(), new Dictionary<string, object?>
        {
            ["DisplayName"] = " Vendor Tool\0", ["Publisher"] = "Vendor Ltd", ["DisplayVersion"] = "2.1",
            ["InstallDate"] = "20240131", ["InstallLocation"] = "\"C:\\Program Files\\Vendor Tool\"",
            ["EstimatedSize"] = 2048, ["WindowsInstaller"] = 1, ["UninstallString"] = "MsiExec.exe /I" + Guid,
        }, AppSource.ArpMachine32)!;
        // The key joins the source name and the registry key name, keeping the key name's case.
        Assert.Equal("ArpMachine32:" + Guid.ToLowerInvariant(), app.Key);
        // Surrounding whitespace and the trailing NUL are removed.
        Assert.Equal("Vendor Tool", app.Name);
        Assert.Equal(new DateOnly(2024, 1, 31), app.InstallDate);
        Assert.Equal(@"C:\Program Files\Vendor Tool", app.InstallLocation);
        // EstimatedSize is in KB: 2048 × 1024 = 2,097,152 bytes.
        Assert.Equal(2048L * 1024, app.EstimatedSizeBytes);
        // The product code comes back in upper case even though the key name was lower case.
        Assert.Equal(Guid, app.MsiProductCode);
        // The recorded /I switch is turned into a removal: /x followed by the product code.
        Assert.Equal(new[] { "/x", Guid }, app.Uninstall.Arguments);

        var plan = UninstallPlanner.Plan(app, quiet: true);
        Assert.True(plan.CanRun);
        Assert.True(plan.MayNeedAdmin);
        // A quiet MSI plan appends /qn /norestart, and the machine-wide source makes it flag that
        // admin rights may be needed.
        Assert.Equal(new[] { "/x", Guid, "/qn", "/norestart" }, UninstallPlanner.Arguments(plan, quiet: true));
        Assert.Equal("Run Windows Installer to remove product " + Guid + " silently (/qn /norestart).", plan.Steps[0]);
    }

    /// <summary>
    /// Any one of these values (a patch release type, a parent key, or the system-component flag)
    /// makes the entry return null instead of an app.
    /// </summary>
    [Theory]
    [InlineData("ReleaseType", "Security Update")]
    [InlineData("ParentKeyName", "Office")]
    [InlineData("SystemComponent", 1)]
    public void Patches_sub_entries_and_system_components_are_not_apps(string name, object value)
        => Assert.Null(AppRecordParser.FromUninstallKey("K", new Dictionary<string, object?> { ["DisplayName"] = "X", [name] = value }, AppSource.ArpUser));

    [Fact]
    public void A_guid_key_without_the_installer_flag_is_not_msi()
    {
        // A GUID key alone does not make an MSI product without the installer flag, and a size of
        // "0" given as a string is treated as unknown.
        var app = AppRecordParser.FromUninstallKey(Guid, new Dictionary<string, object?> { ["DisplayName"] = "X", ["EstimatedSize"] = "0" }, AppSource.ArpUser)!;
        Assert.Null(app.MsiProductCode);
        Assert.Null(app.EstimatedSizeBytes);
        // Install dates are also accepted as month/day/year, so "2/9/2021" is 9 February.
        Assert.Equal(new DateOnly(2021, 2, 9), AppRecordParser.ParseInstallDate("2/9/2021"));
    }

    [Fact]
    public void Plans_use_the_silent_command_only_when_it_parses_and_block_what_cannot_run()
    {
        // Both commands quote an executable path that contains a space; the user-level source
        // means no admin flag.
        var exe = App(uninstall: "\"/opt/Vendor Tool/unins000.exe\" /LOG", quiet: "\"/opt/Vendor Tool/unins000.exe\" /SILENT", source: AppSource.ArpUser);
        var plan = UninstallPlanner.Plan(exe, quiet: true);
        Assert.True(plan.CanRun && plan.QuietAvailable && !plan.MayNeedAdmin);
        // The executable path is split off, so only the switches remain as arguments.
        Assert.Equal(new[] { "/SILENT" }, plan.Command.Arguments);
        Assert.EndsWith("(the installer's silent option).", plan.Steps[0]);

        // A silent command containing "&" is not used; the plan falls back to the regular
        // command's /LOG.
        Assert.Equal(new[] { "/LOG" }, UninstallPlanner.Plan(exe with { QuietUninstallString = "x.exe & del" }, quiet: true).Command.Arguments);
        // A pipe in the only command blocks the plan, and a blocked plan has no steps.
        var piped = UninstallPlanner.Plan(App(uninstall: "/opt/x.exe | calc.exe"), quiet: false);
        Assert.False(piped.CanRun);
        Assert.Empty(piped.Steps);
        Assert.Contains("not an absolute path", UninstallPlanner.Plan(App(uninstall: "unins000.exe /S"), false).BlockedReason);
        Assert.Contains("system component", UninstallPlanner.Plan(App(uninstall: "/opt/u.exe") with { IsSystemComponent = true }, false).BlockedReason);
    }

    [Fact]
    public void Program_facts_flag_a_missing_unreadable_or_absent_uninstaller()
    {
        var app = App(uninstall: "\"/opt/Vendor Tool/unins000.exe\"") with { EstimatedSizeBytes = 10 };
        // The predicate answers whether a file exists; here it never does, so the quoted path is
        // reported as missing with its quotes stripped.
        var facts = ProgramFacts.From(app, _ => false);
        Assert.Equal(new ProgramFacts(10, SizeSource.Installer, null, LastUsedSource.Unknown, "The uninstall program is missing: /opt/Vendor Tool/unins000.exe"), facts);
        Assert.Null(ProgramFacts.From(app, _ => true).BrokenReason);
        // Shell redirection makes the entry broken even when the file exists.
        Assert.NotNull(ProgramFacts.From(App(uninstall: "a.exe > log"), _ => true).BrokenReason);
        var none = ProgramFacts.From(App(), _ => true);
        // Without an uninstall command or a size, both the reason and an Unknown size source are
        // reported.
        Assert.Equal((SizeSource.Unknown, "The installer recorded no uninstall command."), (none.SizeSource, none.BrokenReason));
    }

    [Fact]
    public void Leftover_folders_are_the_install_folder_and_folders_named_like_the_app()
    {
        // Maps each root to the folders listed under it; Program Files lists nothing, yet the
        // install folder is still offered from the app record.
        var dirs = new Dictionary<string, string[]>
        {
            [@"C:\Program Files"] = [],
            ["/data/Roaming"] = ["/data/Roaming/Vendor Tool (x64)", "/data/Roaming/Vendor", "/data/Roaming/Other", "/data/Roaming/Shared"],
            // Named like the app, but another program still lives inside it.
            ["/data/Local"] = ["/data/Local/Vendor Tool"],
        };
        // The arguments are the app, the roots, the Windows folder, an existence check, a
        // directory lister and other programs' folders.
        var found = LeftoverScanner.Find(App(), dirs.Keys, @"C:\Windows", d => true, d => dirs[d],
            otherAppFolders: [@"/data/Local/Vendor Tool\Other App"]);
        // The install folder comes first with High confidence as a full path. "Vendor Tool (x64)"
        // is Medium. The folder named only after the publisher and the unrelated ones are skipped,
        // and /data/Local/Vendor Tool is dropped because another program's folder lies inside it.
        Assert.Equal([(Path.GetFullPath(@"C:\Program Files\Vendor Tool"), SConfidence.High), ("/data/Roaming/Vendor Tool (x64)", SConfidence.Medium)],
            found.Select(l => (l.Path, l.Confidence)));
        // The install folder is only offered below a root, and never inside the Windows folder.
        Assert.Empty(LeftoverScanner.Find(App(location: @"C:\Windows\Tool"), [@"C:\Windows"], @"C:\Windows", d => true, d => []));
    }

    [Fact]
    public void Registry_candidates_are_named_like_the_app_at_the_top_or_under_the_publisher()
    {
        var app = App();
        // Lists the subkeys of a key: the publisher key holds the app's name, and so does
        // Microsoft.
        string[] Sub(string k) => k == "Vendor" ? ["Vendor Tool", "Other"] : k == "Microsoft" ? ["Vendor Tool"] : [];
        // A top-level key named like the app and the same name under the publisher key are
        // offered. The copy under Microsoft is not, since Microsoft is not this app's publisher.
        Assert.Equal(["Vendor Tool", @"Vendor\Vendor Tool"],
            RegistryLeftoverRules.CandidateKeys(app, [app], ["Microsoft", "Vendor Tool", "Vendor", "Other"], Sub));
        // Another installed program with the same name could own the key.
        Assert.Empty(RegistryLeftoverRules.CandidateKeys(app, [app, App(key: "ArpUser:Tool")], ["Vendor Tool"], Sub));
    }

    /// <summary>
    /// One fixed set of candidates for LeftoverRules. It holds folders (including the profile root
    /// and a folder holding another program), registry keys, services, tasks, shortcuts and a
    /// value, followed by the Windows folder, another program's folder and the profile folder.
    /// </summary>
    static LeftoverInputs Inputs(InstalledApp app) => new(app,
        [new Leftover(@"C:\Program Files\Vendor Tool", SConfidence.High, "install folder"),
         new Leftover(@"C:\Users\me\AppData\Roaming\Vendor Tool", SConfidence.Medium, "named"),
         new Leftover(@"C:\Program Files\Security", SConfidence.Medium, "named"),
         new Leftover(@"C:\Users\me", SConfidence.Medium, "named")],
        [@"HKCU\Software\Vendor Tool", @"HKLM\SOFTWARE\Vendor\Vendor Tool", @"HKCU\Software\Microsoft"],
        [new ServiceFact("VTSvc", "Vendor Service", "\"C:\\Program Files\\Vendor Tool\\svc.exe\" -k", "Auto", false),
         new ServiceFact("Near", "Near", @"C:\Program Files\Vendor Toolbox\svc.exe", "Auto", false)],
        [new TaskFact(@"\Vendor\Update", @"C:\Program Files\Vendor Tool\update.exe /check")],
        [new ShortcutFact(@"C:\Users\me\Desktop\Vendor Tool.lnk", @"C:\Program Files\Vendor Tool\tool.exe", false),
         new ShortcutFact(@"C:\Users\me\Desktop\Paint.lnk", @"C:\Gone\paint.exe", false),
         new ShortcutFact(@"C:\Users\me\Desktop\Live.lnk", @"C:\Program Files\Vendor Tool\live.exe", true)],
        [new RegistryValueFact(@"HKCU\Software\Foo", "Path", @"C:\Program Files\Vendor Tool\tool.exe")],
        @"C:\Windows", [@"C:\Program Files\Security\Av"], @"C:\Users\me");

    [Fact]
    public void Leftover_rules_offer_more_at_each_level_with_the_right_route()
    {
        var inputs = Inputs(App());
        var safe = LeftoverRules.Evaluate(inputs, ScanLevel.Safe).ToList();
        // Safe offers only the install folder, the two keys named after the app and the shortcut
        // into the install folder. Each gets its route: quarantine for folders, export then delete
        // for HKCU, a pending helper for HKLM, and no route for the shortcut. The shortcut flagged
        // true and the one pointing to C:\Gone are not listed.
        Assert.Equal(
        [
            (LeftoverKind.Folder, @"C:\Program Files\Vendor Tool", RemovalRoute.Quarantine),
            (LeftoverKind.RegistryKey, @"HKCU\Software\Vendor Tool", RemovalRoute.ExportThenDelete),
            (LeftoverKind.RegistryKey, @"HKLM\SOFTWARE\Vendor\Vendor Tool", RemovalRoute.HelperVmPending),
            (LeftoverKind.Shortcut, @"C:\Users\me\Desktop\Vendor Tool.lnk", RemovalRoute.NotOffered),
        ], safe.Select(c => (c.Kind, c.Target, c.Route)));
        Assert.Equal(UConfidence.High, safe[0].Confidence);

        var moderate = LeftoverRules.Evaluate(inputs, ScanLevel.Moderate).Except(safe).ToList();
        // Moderate adds the roaming folder, the service whose image lies in the install folder and
        // the task that runs from it. The "Vendor Toolbox" service is not matched, so a path must
        // be inside the folder, not just share its prefix.
        Assert.Equal([@"C:\Users\me\AppData\Roaming\Vendor Tool", "VTSvc", @"\Vendor\Update"], moderate.Select(c => c.Target));
        Assert.Equal(UConfidence.Medium, moderate[0].Confidence);
        // A task's raw action holds environment variables until it is expanded.
        Environment.SetEnvironmentVariable("WIP_TEST_VENDOR", @"C:\Program Files\Vendor Tool");
        // The variable is set for the whole test process before the task action that uses it is
        // evaluated.
        var expanded = inputs with { Tasks = [new TaskFact(@"\Vendor\Check", @"%WIP_TEST_VENDOR%\check.exe")] };
        Assert.Contains(LeftoverRules.Evaluate(expanded, ScanLevel.Moderate), c => c.Target == @"\Vendor\Check");

        var advanced = LeftoverRules.Evaluate(inputs, ScanLevel.Advanced).Except(safe).Except(moderate);
        // Advanced adds exactly one item: the registry value pointing into the install folder,
        // named as key\value and routed to the pending helper.
        Assert.Equal((LeftoverKind.RegistryValue, @"HKCU\Software\Foo\Path", RemovalRoute.HelperVmPending),
            advanced.Select(c => (c.Kind, c.Target, c.Route)).Single());
    }

    [Fact]
    public void Leftover_rules_skip_everything_that_runs_from_a_protected_install_folder()
    {
        // Moving the install location into the protected folder removes every service, task and
        // value candidate, even at Advanced.
        var found = LeftoverRules.Evaluate(Inputs(App(location: @"C:\Program Files\Security\Av")), ScanLevel.Advanced);
        Assert.DoesNotContain(found, c => c.Kind is LeftoverKind.Service or LeftoverKind.ScheduledTask or LeftoverKind.RegistryValue);
    }

    [Fact]
    public void Install_trace_keeps_new_items_outside_windows_and_protected_keys()
    {
        var before = new FootprintSnapshot("k", "App", "before", DateTimeOffset.Now, [new FootprintItem(FootprintKind.Folder, @"C:\Old")], false);
        // C:\old differs from C:\Old only in case, so it is not new; the Windows temp folder and
        // the Microsoft key are also new but are expected to be dropped.
        var after = before with
        {
            Items = [new FootprintItem(FootprintKind.Folder, @"C:\old"), new FootprintItem(FootprintKind.Folder, @"C:\Tool"),
                new FootprintItem(FootprintKind.Folder, @"C:\Windows\Temp\x"),
                new FootprintItem(FootprintKind.RegistryKey, @"HKCU\Software\Microsoft"), new FootprintItem(FootprintKind.RegistryKey, @"HKCU\Software\Tool")],
        };
        var trace = InstallTrace.Build(before, after, "k", "App", @"C:\Windows");
        Assert.Equal([@"C:\Tool", @"HKCU\Software\Tool"], trace.Items.Select(i => i.Id));
        // Folders from the trace go to quarantine and registry keys are exported before deletion.
        Assert.Equal([RemovalRoute.Quarantine, RemovalRoute.ExportThenDelete],
            InstallTrace.Candidates(trace, _ => true, @"C:\Windows", []).Select(c => c.Route));
    }
}
