using Platform.Core.Diagnostics;

namespace Platform.Security;

/// <summary>
/// Turns hash reputation results into ordinary findings.
/// </summary>
/// <remarks>
/// A finding's severity does not change because the file is recognised as clean - a verdict is only
/// applied when the provider says <see cref="ReputationVerdict.KnownMalicious"/>. A lookup that
/// cannot be completed is recorded on the run rather than silently dropped.
/// </remarks>
public sealed class ReputationEnricher
{
  /// <summary>How many distinct files we ask about in one check. Keeps a provider's rate limit out of reach.</summary>
  public const int MaxLookups = 10;

  private readonly ReputationService _service;
  private readonly Func<string, string?> _hash;

  /// <param name="hasher">Defaults to the SHA-256 of the bytes on disk.</param>
  public ReputationEnricher(ReputationService service, Func<string, string?>? hasher = null)
  {
    _service = service;
    _hash = hasher ?? FileHasher.Sha256File;
  }

  public async Task<ReputationRun> EnrichAsync(ThreatReport report, ThreatInputs inputs, ReputationProviderKind kind, string? apiKey, DateTimeOffset now, CancellationToken ct)
  {
    var activity = new List<string>();
    var provider = ReputationService.ProviderFor(kind).Name;
    var targetsByFinding = new Dictionary<Finding, IReadOnlyList<string>>();
    var paths = new List<string>();
    // Info findings are skipped, and the rest are taken highest severity first so the lookup limit
    // falls on the most serious findings.
    foreach (var finding in report.Findings.Where(f => f.Severity > Severity.Info).OrderByDescending(f => f.Severity))
    {
      var files = FindingLinks.FilesOf(finding, inputs);
      if (files.Count == 0)
      {
        continue;
      }
      targetsByFinding[finding] = files;
      foreach (var p in files)
      {
        // Paths are compared ignoring case, so one file named by two findings is hashed and looked
        // up once.
        if (!paths.Contains(p, StringComparer.OrdinalIgnoreCase))
        {
          paths.Add(p);
        }
      }
    }
    if (paths.Count == 0)
    {
      return new ReputationRun(report, activity);
    }

    var results = new Dictionary<string, ReputationResult>(StringComparer.OrdinalIgnoreCase);
    // Paths beyond the limit are counted, not looked up; with 13 distinct paths the first 10 are
    // tried and overflow is 3. Paths keep finding order, so files from higher-severity findings
    // are looked up first.
    var overflow = paths.Count > MaxLookups ? paths.Count - MaxLookups : 0;
    var unreadable = 0;
    foreach (var path in paths.Take(MaxLookups))
    {
      ct.ThrowIfCancellationRequested();
      var hash = _hash(path);
      // A file that cannot be hashed is counted but never sent, and it stays out of the results.
      if (hash is null)
      {
        unreadable++;
        continue;
      }
      results[path] = await _service.LookupAsync(kind, hash, apiKey, ct);
    }

    var failed = results.Values.Where(r => r.Verdict == ReputationVerdict.Failed).ToList();
    // Delivered counts every non-failed answer, including unknown or clean verdicts, since each
    // still sent a hash.
    var delivered = results.Count - failed.Count;
    if (delivered > 0)
    {
      activity.Add($"Online hash lookup ({provider}): {delivered} file(s) looked up; only their SHA-256 hashes were sent.");
    }
    if (failed.Count > 0)
    {
      // Only the first failure's summary is quoted; the count covers the rest.
      activity.Add($"Online hash lookup ({provider}) gave no answer for {failed.Count} file(s): {failed[0].Summary}");
    }
    if (overflow > 0)
    {
      activity.Add($"Online hash lookup: {overflow} more file(s) were not looked up (limit {MaxLookups} per check).");
    }
    if (unreadable > 0)
    {
      activity.Add($"Online hash lookup: {unreadable} file(s) could not be read or are too large to hash.");
    }

    // Only a known-malicious verdict raises a finding: a file being recognised as malicious
    // is a factual observation, not a guess. Other answers are added as evidence only.
    var changed = new Dictionary<Finding, Finding>();
    foreach (var (finding, files) in targetsByFinding)
    {
      var evidence = new List<Evidence>();
      var malicious = false;
      foreach (var p in files)
      {
        // Skipped, unreadable and failed files add no evidence, so a finding whose files all
        // failed is left unchanged.
        if (!results.TryGetValue(p, out var hit) || hit.Verdict == ReputationVerdict.Failed)
        {
          continue;
        }
        evidence.Add(new Evidence(EvidenceKind.Reference, $"{provider} lookup (SHA-256 only)", $"{p}: {hit.Summary} [{hit.Sha256}]", now));
        malicious |= hit.Verdict == ReputationVerdict.KnownMalicious;
      }
      if (evidence.Count == 0)
      {
        continue;
      }
      var upgraded = finding with { Evidence = [.. finding.Evidence, .. evidence] };
      if (malicious)
      {
        upgraded = upgraded with
        {
          Severity = finding.Severity < Severity.High ? Severity.High : finding.Severity,
          Certainty = finding.Certainty == Certainty.Hypothesis ? Certainty.Likely : finding.Certainty,
          Explanation = $"{finding.Explanation} An online lookup of this file's SHA-256 ({provider}) reports it as known malicious, which raises this finding to High, Likely. Scan the file with Microsoft Defender."
        };
      }
      // Keys are the original finding instances, so the check rebuild below can swap them by
      // lookup.
      changed[finding] = upgraded;
    }
    if (changed.Count == 0)
    {
      return new ReputationRun(report, activity);
    }

    // The report's findings are rewritten through its checks, so the replacement is applied to
    // each check's finding list.
    var checks = report.Checks.Select(c =>
    {
      // Checks with no changed finding are returned as the same instance, so only affected checks
      // are copied.
      if (!c.Findings.Any(changed.ContainsKey))
      {
        return c;
      }
      return c with { Findings = [.. c.Findings.Select(f => changed.TryGetValue(f, out var u) ? u : f)] };
    }).ToList();
    return new ReputationRun(report with { Checks = checks }, activity);
  }

  /// <summary>Looks up a single file; nothing when the file cannot be hashed.</summary>
  public async Task<ReputationResult?> LookUpFileAsync(string path, ReputationProviderKind kind, string? apiKey, CancellationToken ct)
  {
    var hash = _hash(path);
    return hash is null ? null : await _service.LookupAsync(kind, hash, apiKey, ct);
  }
}
