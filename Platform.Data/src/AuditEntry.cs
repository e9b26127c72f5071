namespace Platform.Data;

/// <summary>One row of the hash-chained audit log.</summary>
public sealed record AuditEntry(long Seq, DateTimeOffset At, string Actor, string Event, string DataJson, string PrevHash, string Hash);
