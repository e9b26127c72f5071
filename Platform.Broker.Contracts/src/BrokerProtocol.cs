namespace Platform.Broker.Contracts;

/// <summary>
/// Request sent from a client to the broker.  Fields that are not needed by a
/// given operation are left null.
/// </summary>
public sealed record BrokerRequest(
    BrokerOperation Operation,
    string? Volume = null,
    string? Description = null,
    string? ProductCode = null,
    string? AppKey = null,
    string? KeyPath = null);

/// <summary>Response returned by the broker.</summary>
public sealed record BrokerResponse(
    bool Ok,
    int ExitCode,
    string Output,
    string Error,
    double Seconds);

/// <summary>Describes an allowed operation.</summary>
public sealed record OperationInfo(
    BrokerOperation Operation,
    string Title,
    bool ChangesSystem,
    bool MayNeedRestart,
    TimeSpan Timeout,
    string Risk);
