namespace Platform.App.ViewModels;

/// <summary>One extension's share of the scanned total.</summary>
public sealed record ExtensionRow(string Extension, long Bytes, long Count, double Fraction);

/// <summary>A cleanup recommendation as shown in the list.</summary>
public sealed record CleanupRow(string Title, string Class, string Explanation, string Size, string Note, string Path);
