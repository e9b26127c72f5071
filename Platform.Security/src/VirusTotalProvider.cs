/*
 * Asks VirusTotal for its report on one SHA-256 hash and turns the answer into a ReputationResult.
 * A 404, a rejected key, a spent quota and any other non-success status each become NotKnown or
 * Failed, with a message. A readable report becomes KnownMalicious when at least one engine flags
 * the file, and Seen otherwise.
 */
using System.Net;
using System.Text.Json;

namespace Platform.Security;

/// <summary>
/// VirusTotal (API v3): the last analysis of a file by many antivirus engines, found by its hash.
/// </summary>
public sealed class VirusTotalProvider : IReputationProvider
{
    public const string Endpoint = "https://www.virustotal.com/api/v3/files/";

    public string Name => "VirusTotal";

    public async Task<ReputationResult> LookupAsync(HttpClient http, string sha256, string apiKey, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint + sha256);
        // The v3 API reads the key from the x-apikey header and not from the query string.
        request.Headers.Add("x-apikey", apiKey);
        using var response = await http.SendAsync(request, ct);
        // These statuses are checked before IsSuccessStatusCode, because a 404 means the file is
        // unknown rather than that the lookup failed.
        switch (response.StatusCode)
        {
            case HttpStatusCode.NotFound:
                return new(ReputationVerdict.NotKnown, "VirusTotal has no report for this file.", sha256);
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                return new(ReputationVerdict.Failed, "VirusTotal did not accept the API key.", sha256);
            case HttpStatusCode.TooManyRequests:
                return new(ReputationVerdict.Failed, "VirusTotal's request quota for this API key is used up; try again later.", sha256);
        }
        if (!response.IsSuccessStatusCode)
        {
            return new(ReputationVerdict.Failed, $"VirusTotal answered HTTP {(int)response.StatusCode}.", sha256);
        }
        try
        {
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var stats = json.RootElement.GetProperty("data").GetProperty("attributes").GetProperty("last_analysis_stats");
            var malicious = stats.GetProperty("malicious").GetInt32();
            // The engine total adds every numeric field of last_analysis_stats. For example,
            // malicious 3, suspicious 1 and undetected 60 give "3 of 64". Only the malicious count
            // picks the verdict, so a report with only suspicious hits reads as Seen.
            var engines = stats.EnumerateObject().Sum(p => p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt32() : 0);
            return malicious > 0
                ? new(ReputationVerdict.KnownMalicious, $"{malicious} of {engines} engines on VirusTotal flag this file as malicious.", sha256)
                : new(ReputationVerdict.Seen, $"VirusTotal knows this file; none of {engines} engines flag it as malicious.", sha256);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Only parse and shape errors are turned into Failed. Network errors and cancellation
            // from SendAsync or ReadAsStringAsync propagate to the caller.
            return new(ReputationVerdict.Failed, "VirusTotal's answer could not be read.", sha256);
        }
    }
}
