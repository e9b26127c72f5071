using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Platform.Core.Inventory;

namespace Platform.Security;

/// <summary>One item Microsoft Defender holds in quarantine.</summary>
public sealed record QuarantineItem(string ThreatName, string? File, System.DateTimeOffset? Time);

/// <summary>What the quarantine listing returned, and a message for the user.</summary>
public sealed record QuarantineList(bool Ok, System.Collections.Generic.IReadOnlyList<QuarantineItem> Items, string Detail);

/// <summary>Outcome of a definitions update the user asked for.</summary>
public sealed record DefinitionsUpdateResult(bool Updated, string Detail);

/// <summary>
/// Runs Microsoft Defender's own scan tool, MpCmdRun.exe, and says plainly what came back.
///
/// Only one Defender scan, definitions update or restore started from here runs at a time
/// (<see cref="Busy"/>): a double-clicked scan button must not start twice.
/// </summary>
public sealed class DefenderActions
{
    public const string Busy = "Another Microsoft Defender scan or update started from here is still running.";
    /// <summary>
    /// A count of one, taken with a zero wait, makes a second request return Busy at once rather
    /// than queue behind the first.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IProcessRunner _runner;
    private readonly System.Func<string?> _findTool;

    public DefenderActions(IProcessRunner runner, System.Func<string?> findTool)
    {
        _runner = runner;
        _findTool = findTool;
    }

    /// <summary>
    /// The parameterless form runs real processes; the other takes a runner and tool finder that
    /// can be replaced.
    /// </summary>
    public DefenderActions() : this(new SystemProcessRunner(), DefenderScanner.FindTool) { }

    /// <summary>The exact arguments for a quick scan.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> QuickArguments => ["-Scan", "-ScanType", "1"];

    /// <summary>The exact arguments for a full scan.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> FullArguments => ["-Scan", "-ScanType", "2"];

    /// <summary>The exact arguments for a custom-path scan.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> CustomArguments(string fullPath)
        => ["-Scan", "-ScanType", "3", "-File", fullPath];

    /// <summary>Cancels the scan MpCmdRun started, cleanly.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> CancelArguments => ["-Scan", "-Cancel"];

    /// <summary>The exact arguments for a definitions (signature) update.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> UpdateArguments => ["-SignatureUpdate"];

    /// <summary>The exact arguments for listing what is in quarantine.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> QuarantineListArguments => ["-Restore", "-ListAll"];

    /// <summary>The exact arguments for a scan of a known kind. A custom scan needs the path.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> ScanArguments(DefenderScanKind kind, string? path) =>
        kind switch
        {
            DefenderScanKind.Quick => QuickArguments,
            DefenderScanKind.Full => FullArguments,
            _ => CustomArguments(path ?? throw new System.ArgumentException("A custom scan needs a path.", nameof(path)))
        };

    public Task<DefenderScanResult> QuickScanAsync(System.TimeSpan timeout, CancellationToken ct)
        => ScanAsync(DefenderScanKind.Quick, null, timeout, ct);

    public Task<DefenderScanResult> FullScanAsync(System.TimeSpan timeout, CancellationToken ct)
        => ScanAsync(DefenderScanKind.Full, null, timeout, ct);

    public Task<DefenderScanResult> CustomScanAsync(string path, System.TimeSpan timeout, CancellationToken ct)
        => ScanAsync(DefenderScanKind.Custom, path, timeout, ct);

    private async Task<DefenderScanResult> ScanAsync(
        DefenderScanKind kind, string? path, System.TimeSpan timeout, CancellationToken ct)
    {
        // A custom scan needs a path that exists, checked before anything else so that a wrong
        // path reports that instead of the tool's own usage text.
        string? full = null;
        if (kind == DefenderScanKind.Custom)
        {
            // Surrounding spaces and quotes, as left by a pasted path, are removed before the path
            // is made absolute; the listed exceptions mean the text is no path at all.
            try { full = Path.GetFullPath((path ?? "").Trim().Trim('"')); }
            catch (System.Exception e) when (e is System.ArgumentException or System.NotSupportedException
                                              or PathTooLongException)
            {
                return new(DefenderScanOutcome.Failed, "That is not a valid path.");
            }
            // Either a file or a folder is accepted for a custom scan.
            if (!File.Exists(full) && !Directory.Exists(full))
                return new(DefenderScanOutcome.Failed, "The file or folder does not exist.");
        }
        string? tool = _findTool();
        if (tool is null)
            return new(DefenderScanOutcome.Unavailable,
                "Microsoft Defender's scan tool was not found on this PC. Use your antivirus product's own scan.");
        // The tool lookup and path checks come before the gate, so a missing tool or bad path is
        // reported even while another run holds it.
        if (!await _gate.WaitAsync(0))
            return new(DefenderScanOutcome.Failed, Busy);
        try
        {
            // By this point full is set for a custom scan, so ScanArguments does not throw on a
            // null path here.
            var run = await _runner.RunAsync(tool, ScanArguments(kind, full), timeout, ct);
            // A scan that was cancelled or timed out is stopped with `CancelArguments`, the tool's
            // own way to stop one, so it is not left running.
            if (run.Cancelled || run.TimedOut)
                await _runner.RunAsync(tool, CancelArguments, System.TimeSpan.FromSeconds(20), CancellationToken.None);
            // The result is built from the scan run itself; the outcome of the stop request is not
            // reported.
            return DefenderScanner.FromRun(run, timeout, true);
        }
        finally
        {
            // Released in finally so an exception from the runner cannot leave every later request
            // reporting Busy.
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs `MpCmdRun -SignatureUpdate`. This usually needs a network connection and sometimes
    /// administrator rights; a failure is passed on with the tool's own words in `Detail`, clipped.
    /// On success the new definitions age is read fresh and reported.
    /// </summary>
    public async Task<DefinitionsUpdateResult> UpdateDefinitionsAsync(
        System.TimeSpan timeout, CancellationToken ct, System.Func<Platform.Core.Inventory.Collected<DefenderStatus>>? readStatus = null)
    {
        string? tool = _findTool();
        if (tool is null)
            return new(false, "Microsoft Defender's command-line tool was not found on this PC.");
        if (!await _gate.WaitAsync(0))
            return new(false, Busy);
        try
        {
            var run = await _runner.RunAsync(tool, UpdateArguments, timeout, ct);
            // The order matters: a start error, then cancel, then timeout are each reported before
            // the exit code is looked at, since the code means little in those cases.
            if (run.StartError is not null)
                return new(false, "The update could not be started: " + run.StartError);
            if (run.Cancelled) return new(false, "The update was cancelled.");
            if (run.TimedOut) return new(false, $"The update did not finish within {timeout.TotalMinutes:0} minutes.");
            if (run.ExitCode != 0)
                return new(false, $"Microsoft Defender could not update its definitions (code {run.ExitCode}). "
                                + "This usually needs an internet connection, and sometimes administrator rights; "
                                + "you can also update in Windows Update." + Tail(run.Output));
            // The run reports no age, so the result says what the new age is, read fresh.
            var status = (readStatus ?? DefenderReader.ReadStatus)().Value;
            // When the age can be read but not the update time, the sentence ends without a time.
            string age = status?.SignatureAgeDays is int days
                ? $" Definitions are now {days} days old"
                  + (status.SignaturesUpdated is { } when ? $" (updated {when:yyyy-MM-dd HH:mm})." : ".")
                : " The new definitions age could not be read.";
            return new(true, "Microsoft Defender updated its definitions." + age);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>A little of the tool's own words, last, for the message; empty when there are none.</summary>
    private static string Tail(string output)
    {
        string trimmed = output.Trim();
        // Only the last 400 characters are kept, so a long output shows its end; for example a
        // 1,000-character output keeps characters 600 to 999.
        return trimmed.Length == 0 ? "" : "\n" + (trimmed.Length > 400 ? trimmed[^400..] : trimmed);
    }

    /// <summary>
    /// A name a quarantine item can be named by in the tool's arguments: letters, digits and the
    /// characters threat names are made of (`Trojan:Win32/Wacatac.B!ml`, `A:Agent[2]!MSR`), and
    /// nothing that could start another argument (a leading `-`, quotes). Threat names are not
    /// passed on unchecked.
    /// </summary>
    public static bool IsValidThreatName(string? name)
        => name is not null && ThreatNameFormat.IsMatch(name);

    /// <summary>
    /// The first character must be a letter or digit, which keeps out a leading dash or quote; the
    /// whole name is at most 200 characters, one plus up to 199.
    /// </summary>
    private static readonly Regex ThreatNameFormat =
        new(@"^[A-Za-z0-9][A-Za-z0-9:_!./\[\]$@ \-+]{0,199}$", RegexOptions.CultureInvariant,
            System.TimeSpan.FromSeconds(2));

    /// <summary>The exact arguments for restoring one quarantined item.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> RestoreArguments(string threatName, string? filePath) =>
        filePath is { Length: > 0 }
            ? ["-Restore", "-Name", threatName, "-FilePath", filePath]
            : ["-Restore", "-Name", threatName];

    /// <summary>
    /// Restores one item out of quarantine. Defender can need administrator rights for this;
    /// a failure is passed on with the tool's own words.
    /// </summary>
    public async Task<DefinitionsUpdateResult> RestoreAsync(
        string threatName, string? filePath, System.TimeSpan timeout, CancellationToken ct)
    {
        // Checked before the tool is looked up or the gate taken, so an unusable name never
        // reaches the tool's arguments.
        if (!IsValidThreatName(threatName))
            return new(false, "That is not a valid threat name.");
        string? tool = _findTool();
        if (tool is null)
            return new(false, "Microsoft Defender's command-line tool was not found on this PC.");
        if (!await _gate.WaitAsync(0))
            return new(false, Busy);
        try
        {
            var run = await _runner.RunAsync(tool, RestoreArguments(threatName, filePath), timeout, ct);
            if (run.StartError is not null) return new(false, "The restore could not be started: " + run.StartError);
            if (run.Cancelled) return new(false, "The restore was cancelled.");
            if (run.TimedOut) return new(false, "Microsoft Defender did not answer in time.");
            return run.ExitCode == 0 ? new(true, "Microsoft Defender restored the item from quarantine.")
                : new(false, $"Microsoft Defender could not restore the item (code {run.ExitCode}). "
                           + "It can need administrator rights." + Tail(run.Output));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Asks Defender what is in quarantine. `-ListAll` prints the items in the tool's own words;
    /// the reading of it is done by <see cref="ParseQuarantine"/>.
    /// </summary>
    public async Task<QuarantineList> ListQuarantineAsync(System.TimeSpan timeout, CancellationToken ct)
    {
        string? tool = _findTool();
        if (tool is null)
            return new(false, System.Array.Empty<QuarantineItem>(),
                "Microsoft Defender's command-line tool was not found on this PC.");
        // Listing does not take the gate, so it can run while a scan, update or restore is going.
        var run = await _runner.RunAsync(tool, QuarantineListArguments, timeout, ct);
        if (run.StartError is not null) return new(false, System.Array.Empty<QuarantineItem>(),
            "The list could not be read: " + run.StartError);
        if (run.Cancelled) return new(false, System.Array.Empty<QuarantineItem>(), "Cancelled.");
        if (run.TimedOut) return new(false, System.Array.Empty<QuarantineItem>(), "Microsoft Defender did not answer in time.");
        return ParseQuarantine(run.ExitCode, run.Output);
    }

    /// <summary>
    /// Reads the quarantine listing. The user-visible states stay distinct, as for the scan:
    /// "there is nothing in the quarantine" is not "could not be read", and a read-back that did
    /// not answer in a form this understands says that rather than saying the quarantine is empty.
    /// </summary>
    public static QuarantineList ParseQuarantine(int exitCode, string output)
    {
        string text = output.Trim();
        // Access denied is checked on the raw text before parsing, since such output may hold no
        // fields and would otherwise fall to the generic failure.
        if (text.Contains("access", System.StringComparison.OrdinalIgnoreCase)
                && text.Contains("denied", System.StringComparison.OrdinalIgnoreCase)
            || text.Contains("0x80070005", System.StringComparison.OrdinalIgnoreCase))
            return new(false, System.Array.Empty<QuarantineItem>(),
                "Windows lets only an administrator list the quarantine. "
              + "Open Windows Security, Protection history, to see the items.");
        var items = new System.Collections.Generic.List<QuarantineItem>();
        string? threat = null, file = null;
        System.DateTimeOffset? time = null;
        // An item is emitted only once a threat name was seen; a file or time with no threat name
        // before it is dropped.
        void Flush()
        {
            if (threat is not null) items.Add(new(threat, file, time));
            threat = null; file = null; time = null;
        }
        foreach (string line in text.Split('\n'))
        {
            // Several fields can share one line, separated by a comma or semicolon:
            //   `DD Threat Name : HackTool:Win32/First , DD Quarantine Time : <date>`
            // A key preceded only by the start of the line or a comma or semicolon starts
            // a field, so a "Time ... :" inside an ordinary sentence is not mistaken for one.
            var keys = Key.Matches(line);
            for (int i = 0; i < keys.Count; i++)
            {
                var m = keys[i];
                int end = i + 1 < keys.Count ? keys[i + 1].Index : line.Length;
                // A field's value runs to the next key on the same line, or to the line end, less
                // the separator; for "Threat Name : A , Time : B" the first value is "A".
                string raw = line[(m.Index + m.Length)..end].Trim().TrimEnd(',', ';').Trim();
                if (raw.Length == 0) continue;
                // Spaces are removed and case dropped, so "Threat Name", "ThreatName" and "threat
                // name" all match the same case.
                string key = Regex.Replace(m.Groups[1].Value, @"\s+", "").ToLowerInvariant();
                switch (key)
                {
                    case "threatname" or "threat":
                    {
                        // A threat name starts a new item, so the fields gathered for the one
                        // before it are saved first.
                        Flush(); threat = raw; break;
                    }
                    case "resource" or "filepath" or "file" or "path":
                    {
                        file = CleanResource(raw); break;
                    }
                    // Every other key, including Date and Quarantined, is treated as a time; a
                    // value that parses under neither culture is ignored.
                    default:
                    {
                        // A timestamp next to the listing; the culture's parse is tried first,
                        // the invariant one as the fallback.
                        if (System.DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.CurrentCulture,
                                System.Globalization.DateTimeStyles.AssumeLocal, out var t)
                         || System.DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AssumeLocal, out t))
                            time = t;
                        break;
                    }
                }
            }
        }
        // The last item has no following threat name to save it, so it is saved here.
        Flush();
        if (items.Count > 0)
            return new(true, items, items.Count == 1 ? "1 item is in quarantine." : $"{items.Count} items are in quarantine.");
        // A clean exit with short output counts as an empty quarantine; longer output that yielded
        // no items is reported as not understood, not as empty.
        if (exitCode == 0 && text.Length < 400)
            return new(true, System.Array.Empty<QuarantineItem>(), "Defender lists no quarantined items.");
        return new(false, System.Array.Empty<QuarantineItem>(), exitCode == 0
            ? "Defender answered, but the listing was not in a format this version understands. "
            + "Open Windows Security, Protection history, to see the items."
            : $"Microsoft Defender could not list the quarantine (code {exitCode}). "
            + "It can need administrator rights; Windows Security, Protection history, shows the items.");
    }

    /// <summary>Strips a leading "file:_" or "file:" from a resource value, leaving the path.</summary>
    private static string? CleanResource(string value)
    {
        string v = value.Trim();
        // "file:_" is tested first, since "file:" would also match it and leave the underscore in
        // the path.
        if (v.StartsWith("file:_", System.StringComparison.OrdinalIgnoreCase)) v = v[6..];
        else if (v.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase)) v = v[5..];
        return v;
    }

    /// <summary>
    /// A field starts a line or follows a comma or semicolon on it, so the next field written
    /// after a comma on the same line starts its own field, and a key word inside a sentence
    /// does not. Built with a two-second match timeout.
    /// </summary>
    private static readonly Regex Key =
        new(@"(?<=^\s*|[,;]\s*)(Threat\s*Name|Threat|Resource|File\s*Path|File|Path|Quarantine\s*Time|Quarantined|Time|Date)\s*[:=]\s*",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, System.TimeSpan.FromSeconds(2));
}
