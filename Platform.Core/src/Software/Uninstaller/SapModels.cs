/*
 * Immutable records with value-based equality, holding status fields as strings plus one double.
 */
namespace Platform.Core.Software.Uninstaller;

public sealed record SapLiveDb(string Name, string State, double Mb);

public sealed record SapSetupFeature(string Feature, string Status, string Reason, string ErrorCode);
