namespace CyraRix.Ancestry;

/// <summary>
/// A match's ethnicity comparison: the regions named and the match's percent per region.
/// </summary>
public sealed record AncestryMatchEthnicity(
    string MatchGuid,
    IReadOnlyList<DatabaseCore.Ancestry_EthnicityRegion> Regions,
    IReadOnlyList<DatabaseCore.Ancestry_MatchEthnicityRegion> MatchRegions);
