namespace CyraRix;

/// <summary>
/// Values the parsers give <see cref="ParsedCapture.EndpointKind"/>.
/// Constant strings (rather than enums) keep CapturedResponse JSON readable on disk.
/// </summary>
public static class EndpointKinds
{
    /// <summary>"{apibase}/v2/kits/{kit}" — Ancestry kit summary.</summary>
    public const string Kits = "Kits";
    /// <summary>
    /// The string value is what gets written into CapturedResponse JSON, not the member name. Icw,
    /// for example, stores "ICW". Changing a value means captures already on disk no longer compare
    /// equal to the new constant. Renaming a member leaves them alone.
    /// </summary>
    public const string MatchList = "MatchList";
    /// <summary>"{tenant}/api/sharingAdapter/{kit}/summaries?includeNotes=true" — MyHeritage match notes.</summary>
    public const string MatchNotes = "MatchNotes";
    /// <summary>Ancestry segments.</summary>
    public const string Segments = "Segments";
    /// <summary>"{apibase}/v1/dna/icw/{kit}/{match}?includeBioTreeAncestors=true" — Ancestry ICW.</summary>
    public const string Icw = "ICW";
    /// <summary>"{apibase}/listYDnaResults.ashx" — FTDNA haplogroup.</summary>
    public const string Haplogroup = "Haplogroup";
    /// <summary>"{tenant}/api/individual/getBioMembersAndIcwIndividuals?…" — MyHeritage family-background frontier.</summary>
    public const string FamilyBackground = "FamilyBackground";
    /// <summary>"/compare?testGuid={kit}&amp;xbId={match}&amp;jType=xbmi" — Ancestry tree.</summary>
    public const string Tree = "Tree";
    /// <summary>"/ethnicity-estimates/segment-detail?testguid={kit}" — Ancestry per-kit ethnicity band.</summary>
    public const string EthnicitySegments = "EthnicitySegments";
}
