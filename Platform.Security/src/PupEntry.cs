namespace Platform.Security;

/// <summary>
/// One phrase that marks a potentially unwanted program, with its kind and a note.
/// </summary>
public sealed record PupEntry(string Phrase, string Kind, string Note, bool MatchPublisher = false);
