/*
 * Pairs a test GUID and a match GUID with their Ancestry_SharedJourneys items as one immutable
 * record.
 */
using System.Collections.Generic;
using DatabaseCore;

namespace CyraRix;

public sealed record AncestrySharedJourneysRow(
    string TestGuid,
    string MatchGuid,
    IReadOnlyList<Ancestry_SharedJourneys> Items);
