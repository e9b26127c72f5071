/*
 * Gives a named service that looks up a SHA-256 hash with a caller-supplied HttpClient and API
 * key.
 */
namespace Platform.Security;

public interface IReputationProvider
{
    string Name { get; }

    Task<ReputationResult> LookupAsync(HttpClient http, string sha256, string apiKey, CancellationToken ct);
}
