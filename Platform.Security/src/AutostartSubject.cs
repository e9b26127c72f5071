using Platform.Core.Monitoring;

namespace Platform.Security;

/// <summary>
/// What was seen when a Run item was recorded: the value name, the command it ran, whether that file still exists, its
/// signature and signer, where it was found, and whether tampering was seen.
/// </summary>
public sealed record AutostartSubject(string Name, string Path, bool Exists, SignatureState Signature, string Signer, string Where,
    bool Tampered = false);
