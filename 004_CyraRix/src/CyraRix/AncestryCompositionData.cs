/*
 * Groups the summary rows and segment rows for one Psid into a single immutable record with value
 * equality.
 */
using System.Collections.Generic;
using DatabaseCore;

namespace CyraRix;

public sealed record AncestryCompositionData(
    string Psid,
    IReadOnlyList<MeAnd23W_AncestryCompSummary> Summaries,
    IReadOnlyList<MeAnd23W_AncestryCompSegments> Segments);
