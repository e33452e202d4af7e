namespace CyraRix;

/// <summary>
/// One match-notes write: the match's stable identity and the note text to overwrite onto it.
/// </summary>
public sealed record MhMatchNoteUpdate(string MatchGuid, string Notes);
