using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.Security;

/// <summary>
/// The security module's own settings, kept as JSON in the data directory. Every time limit is
/// stored in minutes as the user typed it and clamped to a sane range when it is read back as a
/// <see cref="TimeSpan"/>.
/// </summary>
public sealed record SecuritySettings
{
    /// <summary>
    /// Lower and upper bounds, in minutes, for path and quick scan timeouts only.
    /// </summary>
    public const int MinScanMinutes = 1;
    public const int MaxScanMinutes = 240;

    /// <summary>
    /// Shown to the user before lookups are turned on; keep it matching what providers actually
    /// send.
    /// </summary>
    public const string ReputationDisclosure = "When this is on, the SHA-256 fingerprint (a 64-character hash) of a program file that Threat Check has flagged, or that you pick yourself, is sent over HTTPS to the service you choose below (MalwareBazaar by abuse.ch, or VirusTotal), together with your own API key. The file itself, its name and path, and your PC's name are never sent. The answer is only added as evidence to a finding; it never decides anything by itself.";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public bool Enabled { get; init; } = true;

    public int PathScanTimeoutMinutes { get; init; } = 30;

    /// <summary>
    /// Out-of-range input is clamped, not rejected: 0 becomes 1 minute, 500 becomes 240.
    /// </summary>
    public TimeSpan PathScanTimeout =>
        TimeSpan.FromMinutes(Math.Clamp(PathScanTimeoutMinutes, MinScanMinutes, MaxScanMinutes));

    public int QuickScanTimeoutMinutes { get; init; } = 30;

    public int FullScanTimeoutMinutes { get; init; } = 720;

    public int CustomScanTimeoutMinutes { get; init; } = 120;

    public int UpdateTimeoutMinutes { get; init; } = 10;

    /// <summary>
    /// Off unless the user opts in after seeing the disclosure.
    /// </summary>
    public bool ReputationEnabled { get; init; }

    /// <summary>
    /// Stored as the name, so reordering the enum does not change saved files.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ReputationProviderKind ReputationProvider { get; init; }

    public TimeSpan QuickScanTimeout =>
        TimeSpan.FromMinutes(Math.Clamp(QuickScanTimeoutMinutes, MinScanMinutes, MaxScanMinutes));

    /// <summary>
    /// Full scans get their own wider range, 30 to 1440 minutes, so the default 720 survives.
    /// </summary>
    public TimeSpan FullScanTimeout =>
        TimeSpan.FromMinutes(Math.Clamp(FullScanTimeoutMinutes, 30, 1440));

    public TimeSpan CustomScanTimeout =>
        TimeSpan.FromMinutes(Math.Clamp(CustomScanTimeoutMinutes, 1, 720));

    public TimeSpan UpdateTimeout =>
        TimeSpan.FromMinutes(Math.Clamp(UpdateTimeoutMinutes, 1, 60));

    public static string FilePath(string dataDirectory) =>
        Path.Combine(dataDirectory, "modules", "security.json");

    /// <summary>Reads the settings; a missing, unreadable or malformed file gives the defaults.</summary>
    public static SecuritySettings Load(string dataDirectory)
    {
        try
        {
            string path = FilePath(dataDirectory);
            if (!File.Exists(path)) return new SecuritySettings();
            // A file holding only "null" deserializes to null, hence the fallback to defaults.
            return JsonSerializer.Deserialize<SecuritySettings>(File.ReadAllText(path), Options) ?? new SecuritySettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new SecuritySettings();
        }
    }

    /// <summary>Writes the settings through a temporary file so a crash never leaves half a file behind.</summary>
    public void Save(string dataDirectory)
    {
        string path = FilePath(dataDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
        // The move replaces the old file in one step; a crash leaves it or the temp file, not a
        // partial mix.
        File.Move(temp, path, overwrite: true);
    }
}
