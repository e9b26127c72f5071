namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Which keys under <c>Software</c> a removed program may have left behind: a key named like the
/// program, at the top or under its publisher's key. A publisher key on its own, a shared or
/// Windows key, and a name another installed program also answers to are never offered.
/// </summary>
public static class RegistryLeftoverRules
{
    /// <summary>Key names that belong to Windows or to many programs, compared without case.</summary>
    public static readonly IReadOnlySet<string> ProtectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Classes", "Clients", "Policies", "WOW6432Node", "Windows", "RegisteredApplications",
        "ODBC", "Partner", "OEM", "Description", "Setup", "AppDataLow", "Chromium", "System",
        "Intel", "NVIDIA Corporation", "AMD", "Realtek", "Google", "Mozilla", "Apple Inc.", "Adobe",
        "Oracle", "JavaSoft", "Python", "Khronos", "DefaultUserEnvironment",
    };

    /// <summary>
    /// Paths relative to <c>Software</c>, either <c>Product</c> or <c>Publisher\Product</c>.
    /// <paramref name="others"/> may include <paramref name="app"/> itself; <paramref name="listPublisherSubKeys"/>
    /// returns an empty array for a key it cannot read.
    /// </summary>
    public static IEnumerable<string> CandidateKeys(InstalledApp app, IEnumerable<InstalledApp> others,
        string[] softwareSubKeyNames, Func<string, string[]> listPublisherSubKeys)
    {
        var nameKey = StartMenuMatcher.Normalize(app.Name);
        // A short name would match unrelated keys.
        if (nameKey.Length < 3) yield break;
        // When another installed program answers to the same name, the key may be its own.
        if (others.Any(o => !o.Key.Equals(app.Key, StringComparison.OrdinalIgnoreCase)
                            && StartMenuMatcher.Normalize(o.Name) == nameKey))
            yield break;

        var publisher = StartMenuMatcher.Normalize(app.Publisher ?? "");
        foreach (var name in softwareSubKeyNames)
        {
            if (ProtectedKeys.Contains(name)) continue;
            var key = StartMenuMatcher.Normalize(name);
            if (key == nameKey) yield return name;
            // "Vendor" matches the publisher "Vendor" and "Vendor Ltd"; only the product below it is offered.
            if (key.Length >= 3 && publisher.Length >= 3
                && (publisher == key || publisher.StartsWith(key + " ", StringComparison.Ordinal)))
            {
                foreach (var product in listPublisherSubKeys(name))
                    if (!ProtectedKeys.Contains(product) && StartMenuMatcher.Normalize(product) == nameKey)
                        yield return name + "\\" + product;
            }
        }
    }
}
