/*
 * Pairs a Kita value with a read-only list of GM_CommonAncestor entries, which callers cannot
 * modify through this record.
 */
using System.Collections.Generic;
using DatabaseCore;

namespace CyraRix;

public sealed record GmCommonAncestors(string Kita, IReadOnlyList<GM_CommonAncestor> Ancestors);
