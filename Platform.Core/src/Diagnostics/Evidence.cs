namespace Platform.Core.Diagnostics;

/// <summary>A traceable piece of supporting evidence.</summary>
public sealed record Evidence(EvidenceKind Kind, string Source, string Summary, DateTimeOffset CollectedAt);
