namespace Platform.Core.Storage;

/// <summary>
/// How safe a folder's contents are to clean up. Marking a folder does nothing by itself; any
/// decision about it is the user's.
/// </summary>
public enum CleanupClass
{
    SafeTemporary,
    ApplicationCache,
    UserReview,
    ProtectedSystem,
    /// <summary>
    /// Unknown is declared last, so default(CleanupClass) is SafeTemporary, not Unknown.
    /// </summary>
    Unknown,
}
