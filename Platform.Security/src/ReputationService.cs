namespace Platform.Security;

/// <summary>One hash lookup's answer: the verdict, a sentence for the user, and the hash that was sent.</summary>
public sealed record ReputationResult(ReputationVerdict Verdict, string Summary, string Sha256);

/// <summary>A report after the reputation lookups, with what the lookups did, for the notes.</summary>
public sealed record ReputationRun(ThreatReport Report, IReadOnlyList<string> Activity);

/// <summary>
/// Sends SHA-256 hashes to the chosen online reputation service over one shared HTTPS client. A
/// lookup that cannot be made or answered gives a <see cref="ReputationVerdict.Failed"/> result,
/// never an exception, so it is recorded rather than lost.
/// </summary>
public sealed class ReputationService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The client for one provider kind.</summary>
    public static IReputationProvider ProviderFor(ReputationProviderKind kind) => kind switch
    {
        ReputationProviderKind.VirusTotal => new VirusTotalProvider(),
        _ => new MalwareBazaarProvider(),
    };

    public async Task<ReputationResult> LookupAsync(ReputationProviderKind kind, string sha256, string? apiKey, CancellationToken ct)
    {
        var provider = ProviderFor(kind);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new(ReputationVerdict.Failed, $"No API key is stored for {provider.Name}, so nothing was sent.", sha256);
        }
        try
        {
            return await provider.LookupAsync(_http, sha256, apiKey, ct);
        }
        catch (HttpRequestException e)
        {
            return new(ReputationVerdict.Failed, $"{provider.Name} could not be reached: {e.Message}", sha256);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(ReputationVerdict.Failed, $"{provider.Name} did not answer in time.", sha256);
        }
    }
}
