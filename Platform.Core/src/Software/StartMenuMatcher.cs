using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Platform.Core.Software;

/// <summary>
/// A Start-menu shortcut's visible name and the file it points at, in the form Windows stores it.
/// </summary>
public sealed record StartMenuShortcut(string LinkPath, string Name, string? TargetPath);

/// <summary>
/// Attaches Start-menu shortcuts to the apps they belong to when the app recorded no shortcut of its own. Pure: the
/// caller supplies the shortcuts already read and a way to check them, so this is testable with no folders at all.
/// </summary>
public static partial class StartMenuMatcher
{
    /// <summary>
    /// Matches a parenthesized architecture, a bare architecture word, or a dotted version such as
    /// "v2.3" or "116.17.1"; a lone number like "2024" survives.
    /// </summary>
    [GeneratedRegex(@"\s*(\((x64|x86|64-bit|32-bit|64 bit|32 bit)\)|\b(x64|x86|64-bit|32-bit)\b|\bv?\d+(\.\d+)+\b)\s*", RegexOptions.IgnoreCase)]
    private static partial Regex NoiseRegex();

    /// <summary>"Figma (x64) 116.17.1" and "Figma" both become "figma". Casing, architecture and version don't decide.</summary>
    public static string Normalize(string name) => NoiseRegex().Replace(name, " ").Trim().ToLowerInvariant();

    /// <summary>
    /// Returns a new list in the same order and length as apps; apps that gain a shortcut are
    /// copies made with "with".
    /// </summary>
    public static IReadOnlyList<InstalledApp> Attach(
        IReadOnlyList<InstalledApp> apps,
        IReadOnlyList<StartMenuShortcut> shortcuts,
        Func<string, bool> fileExists)
    {
        // Only shortcuts that open a real program can be the one an app no longer names.
        var usable = shortcuts
            .Where(s => s.TargetPath is not null
                && s.TargetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && !LaunchResolver.IsNotLauncher(s.TargetPath))
            .ToList();

        // Unique names only: two shortcuts called "Figma" is already the ambiguity being avoided, not a tie to break.
        var byName = usable
            .GroupBy(s => Normalize(s.Name))
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        // Each app is decided independently, so one shortcut can be attached to several apps.
        return apps.Select(a =>
        {
            // An app that already has a shortcut is never overwritten, even if that shortcut no
            // longer exists.
            if (a.Source == AppSource.Store || a.StartMenuShortcut is not null)
                return a;

            // Already resolved from the app's own record is strictly better than guessing from a name.
            if (LaunchResolver.Resolve(a, fileExists).Kind != LaunchKind.None)
                return a;

            // Install-folder evidence is tried before the name, because a folder match ties the
            // shortcut to this install.
            var shortcut = InsideInstallFolder(a, usable)
                ?? (byName.TryGetValue(Normalize(a.Name), out var byExactName) ? byExactName : null);
            // The shortcut file itself must exist; its target's existence is not checked here.
            if (shortcut is null || !fileExists(shortcut.LinkPath))
                return a;

            return a with { StartMenuShortcut = shortcut.LinkPath };
        }).ToList();
    }

    // AmpToDo vs AmpToDo.exe: the shortcut is the sentence, the app is the word, and one contains the other. The
    // directions are kept apart because the length difference is not symmetric: "figma" inside "figma pro" would also
    // match here, but "figma" written as "Figma (x64)" already normalizes to exactly "figma" and never reaches this.
    private static bool StartsWithEither(string x, string y) =>
        x.Length > 0 && y.Length > 0 && (x.StartsWith(y, StringComparison.Ordinal) || y.StartsWith(x, StringComparison.Ordinal));

    /// <summary>
    /// When exactly one shortcut targets the install folder, that one is taken. When several do, the one named like
    /// the app is the launcher, not a component; a partial name match is only taken when it is unique, so this never
    /// guesses between two.
    /// </summary>
    private static StartMenuShortcut? InsideInstallFolder(InstalledApp a, List<StartMenuShortcut> usable)
    {
        // Length over 3 rules out roots like "C:\", which would contain every shortcut on that
        // drive.
        if (a.InstallLocation is not { Length: > 3 } location)
            return null;

        string folder;
        try
        {
            // Same separator handling as the resolver's folder check, so "C:\App" does not cover
            // "C:\App2".
            folder = Path.GetFullPath(location).TrimEnd('\\') + "\\";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unparseable install location just means no folder evidence; the name lookup still
            // runs.
            return null;
        }

        // TargetPath is non-null for every usable shortcut, so the null-forgiving operator holds.
        var inside = usable.Where(s => s.TargetPath!.StartsWith(folder, StringComparison.OrdinalIgnoreCase)).ToList();
        // A single candidate is taken even when its name differs from the app's.
        if (inside.Count == 1)
            return inside[0];
        // An exact normalized name wins even when several shortcuts match exactly; FirstOrDefault
        // takes the first of them.
        return inside.FirstOrDefault(s => Normalize(s.Name) == Normalize(a.Name))
            ?? (inside.Where(s => StartsWithEither(Normalize(s.Name), Normalize(a.Name))).ToList() is { Count: 1 } one ? one[0] : null);
    }
}
