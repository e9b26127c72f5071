namespace Platform.Core.Software.Uninstaller;

/// <summary>What kind of act an uninstall was.</summary>
public enum UninstallMode { Standard, Quiet, GuidedSweep, StoreApp }

/// <summary>One uninstall, as it actually happened.</summary>
public sealed record UninstallReceipt(
    string Id,                    // log file name / operation id
    string OperationId,           // the operation this was logged under
    string AppKey,
    string AppName,
    string Publisher,
    string? Version,
    UninstallMode Mode,
    DateTimeOffset At,
    int? ExitCode,
    bool Started,                 // the uninstaller ran (ExitCode may be null)
    bool VerifiedGone,            // the rescan no longer lists the uninstall key
    bool RestartNeeded,
    string Message,
    FootprintDiff Diff,
    int FilesBefore,
    long BytesBefore,
    IReadOnlyList<string> LeftoversMoved,
    string? RestorePoint,
    long? AuditSeq)
{
    /// <summary>The one sentence for the receipt detail.</summary>
    public string VerifyText => VerifiedGone
        ? "Verified by rescan: no longer in the installed-program lists."
        : !Started ? "Not started."
        : "Not verified: the program is still listed (or the list could not be read).";
}
