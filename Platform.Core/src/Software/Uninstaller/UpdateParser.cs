using System.Text.RegularExpressions;

namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Parse the two raw listings into one of a kind. The KB number is the identity - the
/// same patch can show up under a generated key and a <c>KB5034441</c> one.
/// </summary>
public static partial class UpdateParser
{
    /// <summary>
    /// The word boundaries stop a longer digit run from matching. "KB123456789" fails, while
    /// "KB5034441" and "kb1234567" match.
    /// </summary>
    [GeneratedRegex(@"\bKB\d{6,8}\b", RegexOptions.IgnoreCase)]
    private static partial Regex KbPattern();

    /// <summary>The KB number in a name or key, normalised, or null if there isn't one.</summary>
    public static string? FindKb(string? text)
    {
        if (text is null) return null;
        var match = KbPattern().Match(text);
        // Uppercasing makes "kb5034441" and "KB5034441" one identity for the dedupe in Merge.
        return match.Success ? match.Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// One uninstall-list row that is really a program update. Pass the MERGED dictionary
    /// for the key, as everywhere else - wow6432node's empty <c>InstallLocation</c> must
    /// not shadow a real value.
    /// </summary>
    public static UpdateEntry? FromUninstallKey(string keyName, IReadOnlyDictionary<string, object> values)
    {
        string? Get(string n) => values.TryGetValue(n, out var v) && v is not null
            ? v.ToString()?.Trim() : null;

        string name = Get("DisplayName") ?? keyName;
        // The parent name prefers the display name over the key name. Only ParentKeyName, not
        // ParentDisplayName, counts as a marker of an update below.
        string? parent = Get("ParentDisplayName") ?? Get("ParentKeyName");
        string releaseType = Get("ReleaseType") ?? "";

        // An update is marked one of two ways - a named parent, or a release type that
        // says so. An ordinary uninstall string must not be dragged in.
        bool isUpdate = !string.IsNullOrEmpty(Get("ParentKeyName"))
            || releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase)
            || releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase);
        // A row that has only ParentDisplayName and no update release type is not treated as an
        // update.
        if (!isUpdate) return null;

        return new UpdateEntry(
            Name: name,
            Kb: FindKb(name) ?? FindKb(keyName),
            Parent: parent,
            InstalledOn: AppRecordParser.ParseInstallDate(Get("InstallDate")),
            Source: "Program update (uninstall list)");
    }

    /// <summary>
    /// Merge the Windows-update list with the program-update list into one sorted list.
    /// A KB number that appears in both is shown once - deduping on the KB drops the
    /// second row an uninstall-string key and a generated key would otherwise both carry.
    /// </summary>
    public static IReadOnlyList<UpdateEntry> Merge(IEnumerable<UpdateEntry> hotfixes,
        IEnumerable<UpdateEntry> programUpdates)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<UpdateEntry>();
        // Hotfixes come first, so when a KB appears in both lists the Windows-update row wins.
        foreach (var entry in hotfixes.Concat(programUpdates))
        {
            // A row without a KB cannot be deduplicated - keep both.
            if (entry.Kb is not null && !seen.Add(entry.Kb)) continue;
            merged.Add(entry);
        }
        // An unknown install date sorts as DateOnly.MinValue, which puts it last in this
        // newest-first order. Ties are broken by name.
        return merged.OrderByDescending(u => u.InstalledOn ?? DateOnly.MinValue)
            .ThenBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
