/*
 * These tests feed parsers raw text or bytes and check the records they produce. They cover
 * Chromium and Firefox extension data, UserAssist values and their matching to installed programs,
 * the SAP probe's JSON evidence with the findings and SQL script built from it, and registry key
 * path syntax. The broken-JSON and short-record cases show that unusable input yields null rather
 * than an exception.
 */
using Platform.Core.RegistryTools;
using Platform.Core.Software.Uninstaller;

namespace Platform.Tests.Core;

public class ParsingTests
{
    [Fact]
    public void Chromium_manifests_resolve_localised_names_and_enabled_states()
    {
        var messages = """{"AppName":{"message":"Password Helper"}}""";
        // "__MSG_appName__" is resolved through the callback even though messages.json spells the
        // key "AppName", so the lookup ignores case.
        var ext = BrowserExtensionParser.Chromium(BrowserKind.Edge, "Default", "abc", """{"name":"__MSG_appName__","version":"1.2"}""",
            key => BrowserExtensionParser.LocaleMessage(messages, key));
        Assert.Equal(new BrowserExtension(BrowserKind.Edge, "Default", "abc", "Password Helper", "1.2", true, "Extensions folder"), ext);
        // An unresolved message falls back to the extension id with a note.
        Assert.Equal("abc (name in another language file)",
            BrowserExtensionParser.Chromium(BrowserKind.Chrome, "P", "abc", """{"name":"__MSG_x__"}""", _ => null)!.Name);
        // A non-string name or broken JSON yields null.
        Assert.Null(BrowserExtensionParser.Chromium(BrowserKind.Chrome, "P", "abc", """{"name":5}""", _ => null));
        Assert.Null(BrowserExtensionParser.Chromium(BrowserKind.Chrome, "P", "abc", "{broken", _ => null));

        // An entry without "state" is skipped, state 1 means enabled, and the dictionary ignores
        // key case, since "abc" finds "ABC".
        var states = BrowserExtensionParser.ChromiumEnabledStates("""{"extensions":{"settings":{"ABC":{"state":1},"def":{"state":0},"ghi":{}}}}""");
        Assert.Equal([("ABC", true), ("def", false)], states.Select(kv => (kv.Key, kv.Value)).OrderBy(x => x.Key));
        Assert.True(states["abc"]);
    }

    [Fact]
    public void Firefox_lists_only_removable_extensions()
    {
        // Themes, built-in add-ons and entries without an id are left out. The name falls back to
        // the id when there is no defaultLocale, and userDisabled overrides active.
        var list = BrowserExtensionParser.Firefox("main", """
            {"addons":[
              {"id":"a@x","type":"extension","location":"app-profile","defaultLocale":{"name":"Blocker"},"version":"3","active":true},
              {"id":"b@x","type":"extension","location":"app-profile","active":true,"userDisabled":true},
              {"id":"c@x","type":"theme","location":"app-profile"},
              {"id":"d@x","type":"extension","location":"app-builtin"},
              {"type":"extension","location":"app-profile"}]}
            """);
        Assert.Equal([("a@x", "Blocker", true), ("b@x", "b@x", false)], list.Select(e => (e.Id, e.Name, e.Enabled)));
    }

    /// <summary>
    /// A 72-byte record with the run count as an int at offset 4 and a FILETIME at offset 60.
    /// </summary>
    static byte[] Record(int count, long filetime)
    {
        var data = new byte[72];
        BitConverter.GetBytes(count).CopyTo(data, 4);
        BitConverter.GetBytes(filetime).CopyTo(data, 60);
        return data;
    }

    [Fact]
    public void UserAssist_values_decode_to_paths_counts_and_times()
    {
        var folder = new Guid("6D809377-6AF0-444B-8957-A3773F02200E");
        var at = new DateTimeOffset(2026, 5, 1, 8, 0, 0, TimeSpan.Zero);
        // Value names are stored ROT13-encoded. The braced folder id is resolved through the
        // callback and the rest of the name is joined to the result.
        var name = UserAssist.Rot13("{" + folder.ToString().ToUpperInvariant() + @"}\Vendor\tool.exe");
        var e = UserAssist.Parse(name, Record(7, at.ToFileTime()), id => id == folder ? "/pf" : null)!;
        Assert.Equal((Path.Combine("/pf", @"Vendor\tool.exe"), at, 7), (e.Path, e.LastRun, e.RunCount));

        // A 16-byte value is too short, so the result is null.
        Assert.Null(UserAssist.Parse(name, new byte[16], _ => "/pf"));
        // A folder id the callback cannot resolve gives null.
        Assert.Null(UserAssist.Parse(name, Record(1, 0), _ => null));
        Assert.Null(UserAssist.Parse(UserAssist.Rot13("UEME_CTLSESSION"), Record(1, 0), _ => "/pf"));
        // A bare relative name with no folder gives null.
        Assert.Null(UserAssist.Parse(UserAssist.Rot13("tool.exe"), Record(1, 0), _ => "/pf"));
        // An absolute path needs no folder lookup, and a FILETIME of 0 gives no LastRun.
        Assert.Null(UserAssist.Parse(UserAssist.Rot13("/abs/tool.exe"), Record(-3, 0), _ => null)!.LastRun);
        // A negative run count is reported as 0.
        Assert.Equal(0, UserAssist.Parse(UserAssist.Rot13("/abs/tool.exe"), Record(-3, -1), _ => null)!.RunCount);
    }

    [Fact]
    public void UserAssist_times_are_matched_to_the_program_folder()
    {
        var app = new Platform.Core.Software.InstalledApp("k", "Tool", null, null, null, "/pf/Vendor", null,
            Platform.Core.Software.AppSource.ArpUser, null, null, null, false);
        var t = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Only paths under "/pf/Vendor" followed by a separator count, so VendorX's later time is
        // ignored and the entry without a time is skipped. The latest remaining time, t + 2 days,
        // is returned.
        Assert.Equal(t.AddDays(2), LastUsedResolver.For(app,
            [new("/pf/Vendor\\a.exe", t, 1), new("/pf/Vendor\\b.exe", t.AddDays(2), 1), new("/pf/VendorX\\c.exe", t.AddDays(9), 1), new("/pf/Vendor\\d.exe", null, 1)]));
    }

    [Fact]
    public void Sap_probe_evidence_becomes_ordered_findings()
    {
        // A leading byte-order mark is accepted.
        var e = SapEvidenceReader.Parse("\uFEFF" + """
            {"Computer":"B1","Elevated":true,
             "MsiProducts":[{"Name":"Microsoft SQL Server 2019 Setup","Installed":"20200101","CachedMsiPresent":true},
                            {"Name":"Microsoft SQL Server 2022 Setup","Installed":"20240101","CachedMsiPresent":false}],
             "UninstallEntries":[{"Name":"Ghost","UninstallerMissing":true}],
             "Services":[{"Name":"MSSQLSERVER","BinaryMissing":false}],
             "Folders":[{"Path":"C:\\SQL","SubFolders":"MSSQL16.MSSQLSERVER; MSSQL15.OLD ;x.old;y.bak"}],
             "SqlRegistry":{"RefCountKeys":["k1"],"InstanceNamesSQL":["GONE=MSSQL15.GONE","=x"]},
             "InstallerAcl":{"ComponentKeys":100,"UnreadableTopLevel":3,"UnreadableSubKeys":3},
             "Ports":[{"Port":443,"Process":"nginx"},{"Port":40000,"Process":"SAP B1 Server"}],
             "PendingReboot":{"PendingFileRename":true},
             "LastSqlSetup":{"FinalResult":"Failed","Features":[]}}
            """);
        var f = SapRules.Evaluate(e);
        // Findings are ordered by severity (High, Medium, Low, Info) and then by check id, and one
        // check can yield several findings of different severities, as H07 and H09 do.
        Assert.Equal(
        [
            ("H03", SapSeverity.High), ("H05", SapSeverity.High), ("H09", SapSeverity.High),
            ("H04", SapSeverity.Medium), ("H07", SapSeverity.Medium), ("H08", SapSeverity.Medium), ("H08", SapSeverity.Medium),
            ("H11", SapSeverity.Medium), ("H15", SapSeverity.Medium),
            ("H07", SapSeverity.Low), ("H14", SapSeverity.Low), ("H09", SapSeverity.Info),
        ], f.Select(x => (x.Check, x.Severity)));
        // The SubFolders text is split on ";" with spaces trimmed, and MSSQL15.OLD has no matching
        // MSSQL$OLD service.
        Assert.Contains(f, x => x.Message == "Instance folder MSSQL15.OLD exists but there is no service MSSQL$OLD.");
        Assert.Contains(f, x => x.Message == "Instance name 'GONE' is registered but no matching service exists.");
        // The three blockers are the three High findings.
        Assert.Equal("3 blocker(s) to fix before an uninstall or reinstall will work.", SapRules.Headline(f));
        Assert.Equal("No blockers found in the checks that ran (see the checks that did not run).", SapRules.Headline([]));
    }

    [Fact]
    public void Sap_rules_raise_stale_refcounts_when_no_engine_is_registered()
    {
        var e = SapEvidenceReader.Parse("""{"SqlRegistry":{"RefCountKeys":["k"]},"Services":[],"Folders":[{"Path":"P","SubFolders":"MSSQL16.X"}],"PendingReboot":{"WindowsUpdate":true,"PendingFileRename":true}}""");
        // With no services registered, stale refcounts rise to High. A Windows Update reboot
        // alongside a pending rename gives Medium, compared with Low for the rename alone in the
        // previous test.
        Assert.Equal([("H08", SapSeverity.High), ("H14", SapSeverity.Medium)], SapRules.Evaluate(e).Select(x => (x.Check, x.Severity)));
        // Entry 3 of the not-run list is H09, because InstallerAcl is absent from the evidence.
        Assert.StartsWith("H09 installer ACL scan: not run", SapRules.NotRun(e)[3]);
    }

    [Fact]
    public void Sap_handoff_script_keeps_each_database_name_inside_its_comment_line()
    {
        // The database name contains CR LF.
        var e = SapEvidenceReader.Parse("""{"Computer":"B1","LiveUserDatabases":[{"Name":"Sales\r\n2024"}]}""");
        var script = SapScriptHandoff.Build(e, DateTimeOffset.Now);
        // The line break is dropped inside the brackets and becomes "__" in the file name, so the
        // whole backup statement stays on one "--" comment line.
        Assert.Contains(@"-- BACKUP DATABASE [Sales2024] TO DISK = N'D:\SQLBackups\Sales__2024.bak' WITH CHECKSUM, COMPRESSION, INIT;", script);
        Assert.DoesNotContain(script.Split(Environment.NewLine), l => l.StartsWith("2024"));
    }

    [Fact]
    public void Registry_key_paths_take_any_name_character_but_a_backslash()
    {
        // "*" and "/" are valid name characters and a trailing backslash is accepted, but a path
        // without a hive is not.
        Assert.True(RegistryPaths.IsValidKey(@"HKCR\*\shellex"));
        Assert.True(RegistryPaths.IsValidKey(@"HKCU\Software\Vendor/Tool\"));
        Assert.False(RegistryPaths.IsValidKey(@"Software\Vendor"));
    }
}
