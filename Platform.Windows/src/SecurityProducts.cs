namespace Platform.Windows;

/// <summary>
/// Where the registered security products live, as Security Center reports them. Used twice: the
/// process rules match a running program against the exe paths, and the leftover search never
/// offers anything under their folders.
/// </summary>
public static class SecurityProducts
{
    /// <returns>Each product's signed exe paths with environment variables expanded, followed by
    /// the folders that hold them; empty when Security Center cannot be queried.</returns>
    public static IReadOnlyList<string> Paths()
    {
        var exes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A failed query (no Security Center on a server edition) only leaves that class out.
        var gaps = new List<string>();
        foreach (var cls in new[] { "AntiVirusProduct", "AntiSpywareProduct", "FirewallProduct" })
        {
            Wmi.Each(@"root\SecurityCenter2", $"SELECT pathToSignedProductExe, pathToSignedReportingExe FROM {cls}", o =>
            {
                foreach (var name in new[] { "pathToSignedProductExe", "pathToSignedReportingExe" })
                {
                    // Security Center stores e.g. "%ProgramFiles%\Vendor\av.exe"; some products
                    // register a URI such as "windowsdefender://", which is no path and is dropped.
                    var raw = Wmi.Str(o, name)?.Trim().Trim('"');
                    if (string.IsNullOrEmpty(raw)) continue;
                    var path = Environment.ExpandEnvironmentVariables(raw);
                    if (Path.IsPathFullyQualified(path)) exes.Add(Path.GetFullPath(path));
                }
            }, gaps);
        }

        var folders = exes.Select(Path.GetDirectoryName)
            .Where(d => d is { Length: > 3 })
            .Select(d => d!)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return exes.Concat(folders).ToList();
    }
}
