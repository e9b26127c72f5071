namespace Platform.Core.Preparation;

/// <summary>The closed result vocabulary of a criterion check.</summary>
public enum CriterionResult
{
    Pass,
    Warn,
    Fail,
    /// <summary>
    /// Kept apart from Fail and Warn; no verdict was reached.
    /// </summary>
    NotChecked,
}
