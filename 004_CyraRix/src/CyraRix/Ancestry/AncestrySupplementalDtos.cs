/*
 * Immutable records keyed by a test GUID, each carrying one kind of supplemental match data.
 */
using System.Collections.Generic;

namespace CyraRix.Ancestry;

/// <summary>
/// Holds a list of match GUIDs rather than a single match.
/// </summary>
public sealed record AncestryCommonAncestorsUpdate(
    string TestGuid, IReadOnlyList<string> MatchGuids);

public sealed record AncestryCompareUpdate(
    string TestGuid, string MatchGuid, bool TreeCaptured, string TreeId, string LinkedPersonId);

/// <summary>
/// Keeps total, longest and shared cM as separate values.
/// </summary>
public sealed record AncestrySharedDnaUpdate(
    string TestGuid, string MatchGuid, decimal TotalCm, decimal LongestCm, decimal SharedCm,
    int Segments, int Meiosis);
