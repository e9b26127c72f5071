/*
 * Holds one fixed table, built when the type is first used and shared by every caller, that
 * describes each operation the helper supports. Each entry has a display label, two flags, a
 * TimeSpan ranging from ten seconds for Ping to ninety minutes for the DISM repair, and a note on
 * what running it changes. Each of the thirteen BrokerOperation values has exactly one entry,
 * keyed by the same value the entry stores. Nothing here starts a process: BrokerCommands maps
 * only some of these operations to a program and arguments.
 */
using System.Collections.Generic;

namespace Platform.Broker.Contracts;

/// <summary>The operations the helper will perform, with a plain record of what each one changes.</summary>
public static class BrokerCatalog
{
    /// <summary>
    /// The initializer assigns through the indexer, so a repeated key would silently replace the
    /// earlier entry instead of throwing; keep each operation listed once. Reading All[op] for a
    /// value with no entry throws KeyNotFoundException, so a new BrokerOperation member needs an
    /// entry here as well. The first flag is set on the six entries whose note describes a change.
    /// The second flag is set on four of those six. CreateRestorePoint and DeleteRegistryKey set
    /// only the first flag.
    /// </summary>
    public static readonly IReadOnlyDictionary<BrokerOperation, OperationInfo> All =
        new Dictionary<BrokerOperation, OperationInfo>
        {
            [BrokerOperation.Ping] = new(BrokerOperation.Ping, "Check the helper is running",
                false, false, System.TimeSpan.FromSeconds(10), "None"),

            [BrokerOperation.DismCheckHealth] = new(BrokerOperation.DismCheckHealth,
                "Quick component store check (DISM /CheckHealth)",
                false, false, System.TimeSpan.FromMinutes(5), "None: reads a flag Windows already recorded."),

            [BrokerOperation.DismScanHealth] = new(BrokerOperation.DismScanHealth,
                "Full component store scan (DISM /ScanHealth)",
                false, false, System.TimeSpan.FromMinutes(45), "None: reads only. Takes 5-20 minutes."),

            [BrokerOperation.DismRestoreHealth] = new(BrokerOperation.DismRestoreHealth,
                "Repair the component store (DISM /RestoreHealth)",
                true, true, System.TimeSpan.FromMinutes(90),
                "Low: replaces damaged Windows component files with good copies from Windows Update. Needs internet. Cannot be undone, but only restores Microsoft's own files."),

            [BrokerOperation.SfcVerifyOnly] = new(BrokerOperation.SfcVerifyOnly,
                "Check Windows system files (SFC /verifyonly)",
                false, false, System.TimeSpan.FromMinutes(45), "None: reads only."),

            [BrokerOperation.SfcScanNow] = new(BrokerOperation.SfcScanNow,
                "Repair Windows system files (SFC /scannow)",
                true, true, System.TimeSpan.FromMinutes(60),
                "Low: replaces damaged protected Windows files from the component store. Run the DISM repair first if the store is damaged."),

            [BrokerOperation.ChkdskScan] = new(BrokerOperation.ChkdskScan,
                "Scan a drive's file system online (CHKDSK /scan)",
                false, false, System.TimeSpan.FromMinutes(60),
                "None: online scan; it never takes the drive offline. Fixes are scheduled separately."),

            [BrokerOperation.CreateRestorePoint] = new(BrokerOperation.CreateRestorePoint,
                "Create a System Restore point",
                true, false, System.TimeSpan.FromMinutes(10),
                "None. Windows may skip it if one was made in the last 24 hours."),

            [BrokerOperation.ListRestorePoints] = new(BrokerOperation.ListRestorePoints,
                "List System Restore points",
                false, false, System.TimeSpan.FromMinutes(2), "None"),

            [BrokerOperation.MsiUninstall] = new(BrokerOperation.MsiUninstall,
                "Remove a Windows Installer product (msiexec /x /qn)",
                true, true, System.TimeSpan.FromMinutes(30),
                "Medium: removes the program's files and registration. Cannot be undone from here. VM-verify pending."),

            [BrokerOperation.RunUninstaller] = new(BrokerOperation.RunUninstaller,
                "Run a program's registered uninstaller",
                true, true, System.TimeSpan.FromMinutes(30),
                "Medium: runs the vendor uninstaller with administrator rights. The helper reads the command from the registry itself. VM-verify pending."),

            [BrokerOperation.DeleteRegistryKey] = new(BrokerOperation.DeleteRegistryKey,
                "Export, then delete a program's HKLM SOFTWARE key",
                true, false, System.TimeSpan.FromMinutes(2),
                "Medium: the key is exported to a .reg file first, so it can be imported back. Only keys under HKLM\\SOFTWARE\\<publisher>\\<program>. VM-verify pending."),

            [BrokerOperation.DismListFeatures] = new(BrokerOperation.DismListFeatures,
                "List optional Windows features (DISM /Get-Features)",
                false, false, System.TimeSpan.FromMinutes(5), "None: reads only."),
        };
}
