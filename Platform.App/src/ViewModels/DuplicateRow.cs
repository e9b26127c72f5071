using System.Collections.Generic;

namespace Platform.App.ViewModels;

/// <summary>
/// Represents one duplicate-file group in the Maintenance table.
/// </summary>
public sealed record DuplicateRow(string Size, int Copies, string Reclaimable, string FirstPath,
    IReadOnlyList<string> Paths);
