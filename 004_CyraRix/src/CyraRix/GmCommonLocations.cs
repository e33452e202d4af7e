/*
 * Pairs a Kita value with a read-only list of GM_CommonLocation entries, which callers cannot
 * modify through this record.
 */
using System.Collections.Generic;
using DatabaseCore;

namespace CyraRix;

public sealed record GmCommonLocations(string Kita, IReadOnlyList<GM_CommonLocation> Locations);
