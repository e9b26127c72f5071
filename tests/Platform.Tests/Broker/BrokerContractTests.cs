/*
 * These tests fix the contract between a client and the broker helper as pure functions, with no
 * process started and no registry touched. A request is written as one wire line and read back,
 * then validated, and then turned into a fixed executable and argument list. The remaining tests
 * cover the rules for deleting registry keys, the screening of uninstall commands taken from the
 * registry, and the spotting of profiler and startup-hook environment variables.
 */
using Platform.Broker.Contracts;

namespace Platform.Tests.Broker;

public class BrokerContractTests
{
    /// <summary>
    /// A mixed-case GUID in braces. The build test expects it upper-cased in the msiexec arguments,
    /// and the same text without braces is refused by validation.
    /// </summary>
    const string Code = "{12345678-abcd-ABCD-abcd-1234567890ab}";

    [Fact]
    public void A_valid_request_survives_the_wire_and_builds_a_fixed_command()
    {
        var line = BrokerWire.Write(new BrokerRequest(BrokerOperation.MsiUninstall, ProductCode: Code));
        // The operation is written by its enum name, not its number, so the name appears quoted in
        // the line.
        Assert.Contains("\"MsiUninstall\"", line);
        var r = BrokerWire.Read<BrokerRequest>(line)!;
        Assert.Null(BrokerValidation.Validate(r));
        // Build joins the tool's file name to the system folder it is given.
        var (exe, args) = BrokerCommands.Build(r, "/sys")!.Value;
        Assert.Equal(Path.Combine("/sys", "msiexec.exe"), exe);
        Assert.Equal(["/x", Code.ToUpperInvariant(), "/qn", "/norestart"], args);
        // The volume "c:" is passed on upper-cased as "C:".
        Assert.Equal(new[] { "C:", "/scan" }, BrokerCommands.Build(new(BrokerOperation.ChkdskScan, Volume: "c:"), "/sys")!.Value.Args);
        // Build gives RunUninstaller no fixed command and returns null rather than throwing.
        Assert.Null(BrokerCommands.Build(new(BrokerOperation.RunUninstaller, AppKey: "Machine64:X"), "/sys"));
        // Every enum value needs a catalog entry, so an operation added without one fails here.
        Assert.All(Enum.GetValues<BrokerOperation>(), op => Assert.True(BrokerCatalog.All.ContainsKey(op)));
    }

    /// <summary>
    /// The columns are operation, Volume, Description, ProductCode, AppKey, KeyPath and whether
    /// Validate returns null. The refused rows show a volume with a trailing backslash, a
    /// description with a backslash, a product code without braces, an app key containing "..", any
    /// parameter the operation does not take, and the undefined value 99.
    /// </summary>
    [Theory]
    [InlineData(BrokerOperation.ChkdskScan, "C:", null, null, null, null, true)]
    [InlineData(BrokerOperation.ChkdskScan, "C:\\", null, null, null, null, false)]
    [InlineData(BrokerOperation.ChkdskScan, "C:", null, Code, null, null, false)]
    [InlineData(BrokerOperation.CreateRestorePoint, null, "Before update (v2): test", null, null, null, true)]
    [InlineData(BrokerOperation.CreateRestorePoint, null, "a\\b", null, null, null, false)]
    [InlineData(BrokerOperation.MsiUninstall, null, null, "12345678-abcd-ABCD-abcd-1234567890ab", null, null, false)]
    [InlineData(BrokerOperation.MsiUninstall, "C:", null, Code, null, null, false)]
    [InlineData(BrokerOperation.RunUninstaller, null, null, null, "Machine32:{ABC} Tool_1.0", null, true)]
    [InlineData(BrokerOperation.RunUninstaller, null, null, null, "Machine64:..\\Run", null, false)]
    [InlineData(BrokerOperation.DeleteRegistryKey, null, null, null, null, "HKLM\\SOFTWARE\\WOW6432Node\\Vendor\\Tool", true)]
    [InlineData(BrokerOperation.DeleteRegistryKey, null, "x", null, null, "HKLM\\SOFTWARE\\Vendor\\Tool", false)]
    [InlineData(BrokerOperation.SfcScanNow, null, null, null, null, null, true)]
    [InlineData(BrokerOperation.Ping, null, "x", null, null, null, false)]
    [InlineData(BrokerOperation.DismCheckHealth, null, null, null, null, "HKLM\\SOFTWARE\\A\\B", false)]
    [InlineData((BrokerOperation)99, null, null, null, null, null, false)]
    public void Each_operation_accepts_only_its_own_well_formed_parameter(BrokerOperation op, string? volume, string? description,
        string? code, string? appKey, string? keyPath, bool ok)
        => Assert.Equal(ok, BrokerValidation.Validate(new BrokerRequest(op, volume, description, code, appKey, keyPath)) is null);

    /// <summary>
    /// A null refusal means the path is allowed; otherwise the error must start with the given
    /// text. The hive name matches in any case. A key directly under SOFTWARE or WOW6432Node is
    /// refused, and so are empty or ".." segments. Nine segments is too deep.
    /// </summary>
    [Theory]
    [InlineData("hklm\\software\\Vendor\\Tool\\Sub", null)]
    [InlineData("HKLM\\SOFTWARE\\Vendor", "A publisher key on its own")]
    [InlineData("HKLM\\SOFTWARE\\WOW6432Node\\Vendor", "A publisher key on its own")]
    [InlineData("HKLM\\SOFTWARE\\Vendor\\Policies", "That key is protected")]
    [InlineData("HKCU\\SOFTWARE\\Vendor\\Tool", "Only keys under HKLM")]
    [InlineData("HKLM\\SOFTWARE\\Vendor\\\\Tool", "That is not a valid")]
    [InlineData("HKLM\\SOFTWARE\\Vendor\\..\\Tool", "That is not a valid")]
    [InlineData("HKLM\\SOFTWARE\\A\\B\\C\\D\\E\\F\\G", "That key is nested too deeply")]
    public void Registry_deletion_is_limited_to_a_programs_own_key(string path, string? refusal)
    {
        var error = BrokerRegistryRules.Check(path);
        if (refusal is null) Assert.Null(error);
        else Assert.StartsWith(refusal, error);
    }

    [Theory]
    [InlineData("\"/pf/app.exe\" & del x", "The uninstall command contains shell")]
    [InlineData("/pf/remove.bat", "Only .exe")]
    [InlineData("app.exe /S", "Only a full path")]
    [InlineData("\"/win/MsiExec.exe\" /x {1}", "This is a Windows Installer product")]
    [InlineData("\"/elsewhere/app.exe\"", "The uninstall program is outside")]
    [InlineData("\"/pf/app.exe", "The uninstall command is not valid.")]
    [InlineData(" ", "The registry holds no uninstall command.")]
    public void Registered_uninstall_commands_that_the_helper_must_not_run_are_refused(string raw, string error)
    {
        // "/pf" is the only allowed root, and the existence callback always answers true. So every
        // refusal here comes from the command text itself: shell characters, a non-.exe program, a
        // bare relative name, MsiExec, a path outside the root, an unclosed quote, or blank text.
        var (program, _, message) = BrokerUninstallCommand.Resolve(raw, ["/pf"], _ => true);
        Assert.Null(program);
        Assert.StartsWith(error, message);
    }

    [Fact]
    public void Profiler_and_startup_hook_variables_are_unsafe()
    {
        var vars = new System.Collections.Hashtable
        {
            ["DOTNET_STARTUP_HOOKS"] = "x.dll", ["cor_profiler_path"] = "p.dll", ["COR_ENABLE_PROFILING"] = "",
            ["PATH"] = "/bin", ["DOTNET_ROOT"] = "/dotnet",
        };
        // "cor_profiler_path" is reported, so names match in any case. An empty
        // COR_ENABLE_PROFILING is not reported, and neither are PATH or DOTNET_ROOT. The result is
        // sorted ordinally so the assertion does not depend on enumeration order.
        Assert.Equal(["DOTNET_STARTUP_HOOKS", "cor_profiler_path"], BrokerSafety.UnsafeEnvironment(vars).Order(StringComparer.Ordinal));
    }
}
