using System;

namespace Platform.Core.Monitoring;

public sealed record SignatureInfo(SignatureState State, string? Signer, bool CatalogSigned)
{
    /// <summary>
    /// Shared default for processes whose signature was not examined: no signer, not
    /// catalog-signed.
    /// </summary>
    public static readonly SignatureInfo NotChecked = new(SignatureState.NotChecked, null, false);

    public bool Tampered { get; init; }
    /// <summary>
    /// Counts as Microsoft only when the signature is valid and the signer name contains
    /// "Microsoft" in any case; a signature that is not valid never qualifies.
    /// </summary>
    public bool IsMicrosoft => State == SignatureState.Valid
        && Signer is not null && Signer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Descriptive facts about a single process. No opinion is made here --
/// deciding whether a process may be ended is <see cref="ProtectionDecision"/>'s job,
/// so a consumer can still see (and display) a protected process read-only.
/// </summary>
public sealed record ProcessIdentity(
    int Pid,
    string? Name,
    string? Path,
    SignatureInfo Signature,
    int SessionId,
    bool IsOwnProcess,
    bool AccessDenied,
    bool Exited = false
);
