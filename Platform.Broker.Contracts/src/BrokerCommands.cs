using System.IO;

namespace Platform.Broker.Contracts;

/// <summary>
/// Maps an operation to its program and arguments. Absolute paths only, fixed argument
/// vectors the caller cannot extend, English output where the tool offers it: callers
/// match on English text.
/// </summary>
public static class BrokerCommands
{
    /// <summary>
    /// Returns null for operations with no command here, such as Ping, CreateRestorePoint,
    /// ListRestorePoints, RunUninstaller and DeleteRegistryKey. The null-forgiving operators assume
    /// Validate has already passed the request.
    /// </summary>
    public static (string Exe, string[] Args)? Build(BrokerRequest r, string systemDir) =>
        r.Operation switch
        {
            BrokerOperation.DismCheckHealth => (Path.Combine(systemDir, "Dism.exe"), new[] { "/Online", "/Cleanup-Image", "/CheckHealth", "/English" }),
            BrokerOperation.DismScanHealth => (Path.Combine(systemDir, "Dism.exe"), new[] { "/Online", "/Cleanup-Image", "/ScanHealth", "/English" }),
            BrokerOperation.DismRestoreHealth => (Path.Combine(systemDir, "Dism.exe"), new[] { "/Online", "/Cleanup-Image", "/RestoreHealth", "/English" }),
            BrokerOperation.SfcVerifyOnly => (Path.Combine(systemDir, "sfc.exe"), new[] { "/verifyonly" }),
            BrokerOperation.SfcScanNow => (Path.Combine(systemDir, "sfc.exe"), new[] { "/scannow" }),
            // No /r or /f: those flags ask for the scan at next restart instead of running it.
            BrokerOperation.ChkdskScan => (Path.Combine(systemDir, "chkdsk.exe"), new[] { r.Volume!.ToUpperInvariant(), "/scan" }),
            BrokerOperation.MsiUninstall => (Path.Combine(systemDir, "msiexec.exe"), new[] { "/x", r.ProductCode!.ToUpperInvariant(), "/qn", "/norestart" }),
            BrokerOperation.DismListFeatures => (Path.Combine(systemDir, "Dism.exe"), new[] { "/Online", "/Get-Features", "/Format:Table", "/English" }),
            _ => null,
        };
}
