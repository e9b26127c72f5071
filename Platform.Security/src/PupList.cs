/*
 * Flags installed programs against a fixed list of known unwanted program names by comparing
 * lowercase word sequences. When the type initialises, each entry's phrase is split into words
 * once and kept beside its entry in a private index. Match splits the program name and publisher
 * the same way and walks that index in list order. It returns the first entry whose words appear
 * consecutively in the name, or in the publisher when that entry allows it. Words are runs of
 * letters and digits, so differences in punctuation and spacing are ignored.
 */
using System.Text.RegularExpressions;

namespace Platform.Security;

/// <summary>
/// A list of possibly unwanted programs, matched on the name and the publisher of a program in Programs and Features. This is a
/// hand chosen list of well known adware, toolbar, hijacker, bundler, driver updater and registry cleaner programs. It is not a
/// full listing of every unwanted program, so a match means one of these known names rather than a complete verdict. Every match
/// is matched on whole words, so it is a lead to look into.
/// </summary>
public static partial class PupList
{
    /// <summary>
    /// All the PupEntry definitions this list carries.
    /// </summary>
    public static readonly IReadOnlyList<PupEntry> All = new[]
    {
        new PupEntry("Ask Toolbar", "Toolbar", "Search toolbar often bundled with free installers; changes the search page and home page."),
        new PupEntry("Babylon Toolbar", "Toolbar", "Translation toolbar bundled with free software; replaces the browser's search provider."),
        new PupEntry("Conduit Toolbar", "Toolbar", "Toolbar made on the Conduit platform; changes the browser's search and home page."),
        new PupEntry("Search Protect", "Hijacker", "Search Protect by Conduit; resets browser search settings and is hard to remove."),
        new PupEntry("Delta Toolbar", "Toolbar", "Search toolbar bundled with free software; changes the default search."),
        new PupEntry("Delta Search", "Hijacker", "Replaces the browser's default search page with an advertising search."),
        new PupEntry("SweetIM", "Toolbar", "Emoticon and messenger toolbar that adds a search bar and ads."),
        new PupEntry("MyWebSearch", "Toolbar", "Toolbar bundled with free downloads; changes the search page and shows ads."),
        new PupEntry("Iminent", "Toolbar", "Messenger toolbar bundled with free software; changes search and new-tab pages."),
        new PupEntry("Sendori", "Hijacker", "Redirects web searches and pages through an advertising service."),
        new PupEntry("Snap.Do", "Hijacker", "Search tool that takes over the browser's start and search pages."),
        new PupEntry("Trovi", "Hijacker", "Replaces the browser search provider; often installed by a bundled installer."),
        new PupEntry("Eorezo", "Hijacker", "Search page that replaces the browser's home page and is installed by bundles."),
        new PupEntry("Mindspark", "Hijacker", "Publisher of many free toolbars and new-tab apps that change browser search settings.", MatchPublisher: true),
        new PupEntry("Spigot", "Hijacker", "Publisher of free browser add-ons that change the search page.", MatchPublisher: true),
        new PupEntry("Web Companion", "Hijacker", "Browser helper bundled with free downloads; changes search settings and shows offers."),
        new PupEntry("WebDiscover Browser", "Browser", "Browser installed by bundles that is known for showing ads and changing settings."),
        new PupEntry("Wave Browser", "Browser", "Chromium-based browser often installed by bundles; replaces the search page."),
        new PupEntry("Superfish", "Adware", "Visual Discovery adware that injects ads into web pages, including secure ones."),
        new PupEntry("Yontoo", "Adware", "Browser add-on layer that injects ads and offers into pages."),
        new PupEntry("Wajam", "Adware", "Social search add-on that injects ads into pages and reinstalls itself.", MatchPublisher: true),
        new PupEntry("Genieo", "Adware", "Search and page add-on that injects ads and changes the browser's search."),
        new PupEntry("DealPly", "Adware", "Shopping add-on that injects coupon and price ads into pages."),
        new PupEntry("Crossrider", "Adware", "Platform behind many ad-injecting browser add-ons.", MatchPublisher: true),
        new PupEntry("Hotbar", "Adware", "Older toolbar and skin program that shows pop-up ads."),
        new PupEntry("Zango", "Adware", "Older adware that shows ads in return for free content."),
        new PupEntry("InstallCore", "Bundler", "Installer wrapper that offers other programs alongside the one you wanted."),
        new PupEntry("OpenCandy", "Bundler", "Installer add-on that shows extra software offers during setup."),
        new PupEntry("iLivid", "Bundler", "Download manager that installs extra software offers."),
        new PupEntry("Softonic Downloader", "Bundler", "Download wrapper that adds its own offers to the download you chose."),
        new PupEntry("Amonetize", "Bundler", "Publisher of installer wrappers that bundle extra software offers.", MatchPublisher: true),
        new PupEntry("Somoto", "Bundler", "Publisher of installer wrappers that bundle extra software offers.", MatchPublisher: true),
        new PupEntry("Driver Booster", "Driver updater", "Driver scanner that is often bundled and pushes a paid upgrade."),
        new PupEntry("DriverPack Solution", "Driver updater", "Driver pack installer that often adds extra programs during setup."),
        new PupEntry("Driver Easy", "Driver updater", "Driver scanner that reports many issues and asks for payment to fix them."),
        new PupEntry("Driver Talent", "Driver updater", "Driver scanner that is often bundled and asks for payment to fix issues."),
        new PupEntry("SlimDrivers", "Driver updater", "Driver scanner bundled with free downloads that asks for payment to update."),
        new PupEntry("DriverSupport", "Driver updater", "Driver scanner sold through scare-style scan results."),
        new PupEntry("DriverFix", "Driver updater", "Driver scanner that asks for payment after a scan."),
        new PupEntry("Driver Reviver", "Driver updater", "Driver scanner that asks for payment to apply its updates."),
        new PupEntry("Driver Detective", "Driver updater", "Driver scanner that asks for payment to download drivers."),
        new PupEntry("Driver Updater", "Driver updater", "Generic name used by many driver scanners that ask for payment; Windows Update already supplies drivers."),
        new PupEntry("Reimage Repair", "Optimizer", "PC repair program sold through alarming scan results."),
        new PupEntry("Restoro", "Optimizer", "Successor of Reimage; PC repair program sold through alarming scan results."),
        new PupEntry("MyCleanPC", "Optimizer", "PC cleaner sold through alarming scan results."),
        new PupEntry("PC Optimizer Pro", "Optimizer", "Cleaner that reports many issues and asks for payment to fix them."),
        new PupEntry("Advanced PC Cleanup", "Optimizer", "Cleaner that is often bundled and asks for payment to fix what it finds."),
        new PupEntry("Advanced System Optimizer", "Optimizer", "Optimizer suite that is often bundled and asks for payment."),
        new PupEntry("Outbyte PC Repair", "Optimizer", "PC repair program that asks for payment to fix what it reports."),
        new PupEntry("SpeedyPC Pro", "Optimizer", "PC speed-up program sold through alarming scan results."),
        new PupEntry("PC Speed Up", "Optimizer", "Speed-up program that reports many issues and asks for payment."),
        new PupEntry("PC Accelerate", "Optimizer", "Speed-up program that reports many issues and asks for payment."),
        new PupEntry("SpeedUpMyPC", "Optimizer", "Speed-up program that reports many issues and asks for payment."),
        new PupEntry("Registry Booster", "Optimizer", "Registry cleaner that reports many issues and asks for payment."),
        new PupEntry("RegClean Pro", "Optimizer", "Registry cleaner that reports many issues and asks for payment."),
        new PupEntry("SlimCleaner", "Optimizer", "Cleaner that is often bundled with free downloads."),
        new PupEntry("WinThruster", "Optimizer", "PC cleaner that reports many issues and asks for payment."),
        new PupEntry("Systweak", "Optimizer", "Publisher of cleaner and driver programs that are often bundled and ask for payment.", MatchPublisher: true),
    };
    /// <summary>
    /// Static field initializers run in textual order, so this must stay below All; placed above
    /// it, All would still be null here and the type would fail to initialise. Each phrase is split
    /// into words once here rather than on every Match call.
    /// </summary>
    private static readonly (PupEntry Entry, string[] Tokens)[] Index = [.. All.Select(e => (e, Tokens(e.Phrase)))];

    /// <summary>
    /// A word is an unbroken run of Unicode letters or digits, and everything else, such as spaces,
    /// dots, hyphens and ampersands, separates words. So "Snap.Do" becomes the two words "snap" and
    /// "do", and a name written "Snap Do" matches it as well.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Words();

    /// <summary>
    /// Splits text into lowercase words; lowercasing with the invariant culture makes the later
    /// word comparison ignore case the same way on every machine, whatever its culture.
    /// </summary>
    private static string[] Tokens(string? text)
    {
        // Null, empty and whitespace-only input give an empty word list, which Contains treats as
        // containing no phrase.
        if (string.IsNullOrWhiteSpace(text))
            return [];
        // For example, "Driver Booster 8.1" gives "driver", "booster", "8" and "1".
        return [.. Words().Matches(text).Select(m => m.Value.ToLowerInvariant())];
    }

    /// <summary>
    /// Looks for a PupEntry whose words match a program's words. Matching is on whole words only: "Ask Toolbar" matches a name
    /// that contains those two words, not one that merely has them inside a longer word like "Desktop". Entries marked with
    /// MatchPublisher are matched against the publisher as well. Returns the entry that matched, or null.
    /// </summary>
    public static PupEntry? Match(string? name, string? publisher)
    {
        // The name is split into words once here and reused for every entry in the index below.
        var nameTokens = Tokens(name);
        // The publisher words are only consulted for entries with MatchPublisher set; for every
        // other entry a listed phrase in the publisher is ignored.
        var publisherTokens = Tokens(publisher);
        // Entries are tried in list order and the first hit wins, so when a name contains two
        // listed phrases, the one declared earlier in All is returned.
        foreach (var (entry, phrase) in Index)
        {
            // An empty phrase would match every program, because Contains reports an empty needle
            // as found at position zero; skipping it stops a phrase without letters or digits from
            // flagging everything.
            if (phrase.Length == 0)
                continue;
            // For example, the publisher "Mindspark Interactive Network" contains the word
            // "mindspark" and so matches the Mindspark entry, which has MatchPublisher set, even
            // when the program name has no listed phrase.
            if (Contains(nameTokens, phrase) || (entry.MatchPublisher && Contains(publisherTokens, phrase)))
                return entry;
        }
        // Null means no listed phrase was found; it is not a verdict that the program is wanted.
        return null;
    }

    /// <summary>
    /// True when needle appears in haystack as consecutive words in the same order; words are
    /// compared whole with ordinary string equality, so "desktop" never matches "top".
    /// </summary>
    private static bool Contains(string[] haystack, string[] needle)
    {
        // The bound stops at the last start position that still fits the whole needle: with a five
        // word haystack and a two word needle, i runs from 0 to 3. A needle longer than the
        // haystack never enters the loop.
        for (var i = 0; i + needle.Length <= haystack.Length; i++)
        {
            // j restarts at zero for each start position, so a partial run found at one position
            // carries nothing over to the next.
            var j = 0;
            // j counts how many needle words line up from position i; comparing "ask toolbar"
            // against "ask toolbar updater" at i = 0 brings j to 2.
            while (j < needle.Length && haystack[i + j] == needle[j])
                j++;
            // Only a full run of needle.Length equal words is a match; a partial run moves the
            // start on by one and compares again.
            if (j == needle.Length)
                return true;
        }
        // Reached when no start position held the whole sequence, which includes every case of an
        // empty haystack with a non-empty needle.
        return false;
    }
}
