using Platform.Core.Inventory;
using Platform.Core.Monitoring;
using Platform.Windows;

namespace Platform.Security;

/// <summary>
/// The result of a scan against the known-malware catalog.
/// </summary>
/// <param name="Report">The threat report.</param>
/// <param name="Notes">What was wrong with what was read, kept apart from the findings.</param>
public sealed record ThreatScanResult(
    ThreatReport Report,
    IReadOnlyList<string> Notes,
    IReadOnlyList<FixCandidate>? Fixes = null);

/// <summary>How to reach an online reputation service.</summary>
public sealed class ReputationLookup(ReputationEnricher enricher, ReputationProviderKind provider, string? apiKey)
{
    /// <summary>The enricher that performs the lookups.</summary>
    public ReputationEnricher Enricher { get; } = enricher;

    /// <summary>The service a reputation lookup is sent to.</summary>
    public ReputationProviderKind Provider { get; } = provider;

    /// <summary>
    /// Kept internal and left out of ToString, so the key does not appear when the lookup is
    /// logged.
    /// </summary>
    internal string? ApiKey { get; } = apiKey;

    /// <summary>Calls the configured reputation provider with this client's key.</summary>
    public Task<ReputationResult?> LookUpFileAsync(string path, CancellationToken ct) =>
        Enricher.LookUpFileAsync(path, Provider, ApiKey, ct);

    /// <inheritdoc />
    public override string ToString() => $"ReputationLookup({Provider})";
}
