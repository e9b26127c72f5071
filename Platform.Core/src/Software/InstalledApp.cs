/*
 * Describes an installed application and derives how to launch and remove it; both derived
 * properties are recomputed on every read.
 */
namespace Platform.Core.Software;

/// <summary>
/// Raw holds the uninstall string, empty when absent; for Store apps it holds the package full name
/// instead.
/// </summary>
public sealed record UninstallCommand(UninstallKind Kind, string? Executable, IReadOnlyList<string> Arguments, string? MsiProductCode, string Raw);

/// <summary>
/// Product code "{X}" with uninstall string "MsiExec.exe /I{X}" matches case-insensitively and
/// yields msiexec.exe /x {X}; any other non-null string goes to the parser.
/// </summary>
public sealed record InstalledApp(
    string Key,
    string Name,
    string? Publisher,
    string? Version,
    DateOnly? InstallDate,
    string? InstallLocation,
    long? EstimatedSizeBytes,
    AppSource Source,
    string? UninstallString,
    string? QuietUninstallString,
    string? MsiProductCode,
    bool IsSystemComponent,
    string? PackageFullName = null,
    string? DisplayIcon = null,
    string? AppUserModelId = null,
    string? StartMenuShortcut = null)
{
    /// <summary>
    /// Passing File.Exists makes the resolver check the actual disk each time.
    /// </summary>
    public LaunchTarget Launch => LaunchResolver.Resolve(this, File.Exists);

    /// <summary>
    /// Store packages are removed by package name, not by a command line.
    /// </summary>
    public UninstallCommand Uninstall => Source == AppSource.Store
        ? new UninstallCommand(UninstallKind.StorePackage, null, Array.Empty<string>(), null, PackageFullName ?? "")
        : MsiProductCode is not null && (UninstallString is null || UninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
            ? new UninstallCommand(UninstallKind.Msi, "msiexec.exe", ["/x", MsiProductCode], MsiProductCode, UninstallString ?? "")
            : UninstallCommandParser.Parse(UninstallString);

    /// <summary>
    /// Computes the full uninstall command on each read.
    /// </summary>
    public bool HasUninstaller => Uninstall.Kind is UninstallKind.Msi or UninstallKind.Executable or UninstallKind.StorePackage;
}
