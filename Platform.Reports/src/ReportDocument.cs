using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Software;

namespace Platform.Reports;

/// <summary>
/// A point-in-time snapshot assembled for reporting.
/// </summary>
public sealed record ReportDocument(
    string Title,
    string ProductName,
    string ProductVersion,
    DateTimeOffset GeneratedAt,
    SystemProfile? System,
    HealthAssessment? Health,
    IReadOnlyList<InstalledApp> Software,
    IReadOnlyList<string> Notes);
