using Platform.Core.Diagnostics;
using Platform.Core.Inventory;

namespace Platform.Core.Preparation;

/// <summary>One checked criterion on the preparation checklist.</summary>
public sealed record Criterion(string Id, string Title, CriterionResult Result, string Detail);
