/*
 * Turns captured JSON responses from the vendor's DNA match site into database row objects,
 * choosing a parser from the request URL. Parse rejects bodies that don't look like JSON and
 * routes painter and subject URLs first. It then rewrites newer "/api/dna/matches/" URLs into the
 * older endpoint paths and picks a parser by path markers, where a "with" segment separates
 * two-kit shapes from single-kit ones. Instance state carries over between calls: the tag and
 * kinship catalogues, region names, and per-kit painter data with its paternal cluster. Catalogue
 * responses therefore only shape rows from later captures, and painter rows are emitted again when
 * names or a cluster arrive. Parsers return a ParsedCapture holding a capture kind, row objects
 * and a context map of GUIDs, or null for bodies they can't use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyraRix.Ancestry;

/// <summary>
/// Converts captured Ancestry.com responses into AlnoTro rows.
/// </summary>
public sealed class AncestryParser : IVendorParser
{
    /// <summary>
    /// Vendor name stamped on every ParsedCapture this parser builds, and the string CanHandle's
    /// caller sees for routing.
    /// </summary>
    public string Vendor => "Ancestry";

    /// <summary>
    /// Region key to display name, filled from the names endpoint. TryAdd keeps the first name seen
    /// for a key, so a later differing name neither replaces it nor triggers painter rows to be
    /// emitted again. Keys compare ordinally and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, string> regionNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Kit GUID to "parent1" or "parent2", recorded from cluster responses. Keys ignore case, so a
    /// cluster URL GUID and a painter GUID differing only in letter case still meet. A kit with no
    /// entry gets an empty parentSide on its rows.
    /// </summary>
    private readonly Dictionary<string, string> paternalParent = new(StringComparer.OrdinalIgnoreCase);
    // Latest body per kit.
    private readonly Dictionary<string, (int Version, JObject ChromosomeData)> painters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Working copy of DefaultKinship made per instance, so kinship catalogue responses overwrite
    /// entries here without touching the static seed table. The copy uses the default comparer, so
    /// code lookups are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, string> kin = new(DefaultKinship);
    /// <summary>
    /// Tag id to label, built by ParseTags. While it is empty, ParseMatchList emits no DNA_Tag rows
    /// at all, so the tag catalogue must be captured before match pages for their tags to be
    /// stored.
    /// </summary>
    private readonly Dictionary<string, string> tagLabels = new();
    /// <summary>
    /// Three anchored alternatives over the whole path, each with one named group: kit (36
    /// hex-or-hyphen characters) for per-kit chromosome data, version for the region names list,
    /// and cluster for a kit's paternal cluster. ParsePainter tests kit, then cluster, and treats
    /// anything else that matched as the names shape.
    /// </summary>
    private static readonly Regex PainterPath = new(
        @"^/dna/origins/inheritance/api/v1/(?:ethnicities/(?<kit>[0-9A-Fa-f-]{36})/chromosomes|ethnicities/(?<version>\d+)/names|matches/(?<cluster>[0-9A-Fa-f-]{36})/paternal-cluster)$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Indexed by chromosome number minus one for chromosomes 1 to 22, and used to scale painter
    /// fractions into positions. For example, a start fraction of 0.5 on chromosome 1 gives 0.5 ×
    /// 249,250,621 = 124,625,310.5, which decimal Math.Round (to even) turns into 124,625,310.
    /// </summary>
    private static readonly long[] ChromosomeLength =
    {
        249_250_621, 243_199_373, 198_022_430, 191_154_276, 180_915_260, 171_115_067,
        159_138_663, 146_364_022, 141_213_431, 135_534_747, 135_006_516, 133_851_895,
        115_169_878, 107_349_540, 102_531_392, 90_354_753, 81_195_210, 78_077_248,
        59_128_983, 63_025_520, 48_129_895, 51_304_566
    };
    /// <summary>
    /// Seed for the kin dictionary. TranslateKinship looks a code up here first, and only codes
    /// missing from this table and from any captured catalogue fall through to ParseKinshipCode.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultKinship = new()
    {
        ["Alt.>M12"] = "distant relationship",
        ["Z"] = "sister",
        ["B"] = "brother",
        ["PB"] = "uncle",
        ["GD"] = "niece",
        ["PGD"] = "1st cousin",
        ["PGS"] = "1st cousin",
        ["PPGS"] = "1st cousin 1x removed",
        ["PPGCS"] = "2nd cousin",
        ["PPGD"] = "1st cousin 1x removed",
        ["PPPGCS"] = "2nd cousin 1x removed",
        ["PPGCD"] = "2nd cousin",
        ["PPPGCCD"] = "3rd cousin",
        ["PPPGCD"] = "2nd cousin 1x removed",
        ["PPPPGCD"] = "2nd cousin 2x removed",
        ["PPPGCCS"] = "3rd cousin",
        ["CD"] = "granddaughter",
        ["CS"] = "grandson",
        ["CCD"] = "great-granddaughter",
        ["CCS"] = "great-grandson",
        ["CCCD"] = "2nd great-granddaughter",
        ["CCCS"] = "2nd great-grandson",
        ["GS"] = "nephew",
        ["PZ"] = "aunt"
    };

    /// <summary>
    /// Matches the path VendorHost.PathOf extracts against PainterPath. Both CanHandle and Parse
    /// test this before any other rule, because these paths are neither translated nor covered by
    /// the substring markers.
    /// </summary>
    private static bool IsPainterUrl(string url) => PainterPath.IsMatch(VendorHost.PathOf(url));

    /// <summary>
    /// Handles the three painter shapes and keeps their data in instance state. A kit body is
    /// stored and its rows emitted, a cluster body sets the kit's paternal parent, and a names body
    /// adds region names and emits rows again for every stored kit. The order of arrival therefore
    /// changes what each emitted row carries.
    /// </summary>
    private ParsedCapture ParsePainter(string url, string body)
    {
        Match m = PainterPath.Match(VendorHost.PathOf(url));
        JToken root = JToken.Parse(body);

        // The kit id prefers the body's item.sampleId and falls back to the URL GUID.
        // chromosomeData may arrive as a JSON string holding the object, so it is parsed a second
        // time. If the result is not an object, nothing is stored and null is returned. A stored
        // entry replaces any earlier one for that kit, with version defaulting to 0.
        if (m.Groups["kit"].Success)
        {
            JToken item = root["item"];
            var kit = (string?)item?["sampleId"];
            var guid = kit is { Length: > 0 } ? kit : m.Groups["kit"].Value;
            JToken? chromosomeData = item?["chromosomeData"];
            if (chromosomeData?.Type == JTokenType.String) chromosomeData = JToken.Parse((string)chromosomeData);
            if (chromosomeData is not JObject data) return null;
            painters[guid] = ((int?)item?["version"] ?? 0, data);
            return PainterCapture(guid);
        }

        // Only clusterCode "p1" or "p2", in either case, is accepted, and code[1] turns "P2" into
        // "parent2". The side is recorded even when the kit has no painter data yet, so a later
        // kit body picks it up when its rows are built.
        if (m.Groups["cluster"].Success)
        {
            string kit = m.Groups["cluster"].Value;
            var code = (string?)root["item"]?["clusterCode"];
            if (code is null || !Regex.IsMatch(code, "^p[12]$", RegexOptions.IgnoreCase)) return null;
            paternalParent[kit] = "parent" + code[1];
            if (!painters.ContainsKey(kit)) return null; // clusters reference kits already framed
            return PainterCapture(kit);
        }

        // .../ethnicities/{version}/names — fold into all known kits.
        var changed = false;
        // A missing or non-array items field reads as empty. Entries lacking a region key or name
        // are skipped, and only newly added keys set changed. With no new names, or no stored
        // kits, the result is null. Otherwise every stored kit is emitted again so its rows gain
        // the names.
        foreach (JToken region in root["items"] as JArray ?? new JArray())
        {
            var key = (string?)region["region"];
            if (key is not { Length: > 0 }) continue;
            var name = (string?)region["name"];
            if (name is not { Length: > 0 } || !regionNames.TryAdd(key, name)) continue;
            changed = true;
        }
        return changed && painters.Count > 0 ? PainterCapture(painters.Keys.ToArray()) : null;
    }

    /// <summary>
    /// Emits the given kits' rows. A parent is the paternal side exactly when that kit's
    /// cluster named it so; the other parent is the maternal side.
    /// </summary>
    private ParsedCapture PainterCapture(params string[] kits)
    {
        // Rows for all requested kits go into one list, so a names update yields a single capture
        // covering every stored kit.
        var rows = new List<object>();
        // Local date in yyyy-MM-dd, shared by every row of this emit.
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        foreach (string guid in kits)
        {
            (int version, JObject sets) = painters[guid];
            // paternal stays null when no cluster response has named a side for this kit.
            paternalParent.TryGetValue(guid, out var paternal);
            foreach (var parent in new[] { "parent1", "parent2" })
            {
                // If the cluster named "parent2", parent2 rows are "paternal" and parent1 rows
                // "maternal". Without a cluster, both sides are empty strings.
                var side = paternal is null ? "" : parent == paternal ? "paternal" : "maternal";
                // A parent missing from the chromosome data yields no rows. Chromosome keys that
                // aren't integers, or fall outside 1 to 22, are skipped, which also keeps the
                // ChromosomeLength index in range.
                foreach (JProperty chrom in (sets[parent] as JObject)?.Properties() ?? Array.Empty<JProperty>())
                {
                    if (!int.TryParse(chrom.Name, out var chromosome) || chromosome is < 1 or > 22) continue;
                    foreach (JToken seg in chrom.Value as JArray ?? new JArray())
                    {
                        // Every stretch is counted as seen before validation. A stretch lacking a
                        // region key, or lacking a two-element winPercs array, is reported as
                        // dropped and produces no row.
                        RowDrops.Seen();
                        var key = (string?)seg["region"];
                        if (key is not { Length: > 0 } || seg["winPercs"] is not JArray { Count: 2 } p)
                        {
                            RowDrops.Dropped(new InvalidOperationException("Painter stretch without region or position"));
                            continue;
                        }
                        // winPercs holds start and end as fractions of the chromosome. The
                        // fractions are stored as doubles, and the positions are the fractions
                        // times the chromosome length, rounded to a whole base.
                        var start = (decimal)p[0];
                        var end = (decimal)p[1];
                        var length = ChromosomeLength[chromosome - 1];
                        // regionName comes from the names catalogue when it is known. An unknown
                        // key gets an empty name, except the key "Unassigned", which is published
                        // as its own name.
                        rows.Add(new Ancestry_EthnicitySegment
                        {
                            testGuid = guid,
                            version = version,
                            parent = parent,
                            parentSide = side,
                            chromosome = chromosome,
                            startFraction = (double)start,
                            endFraction = (double)end,
                            startPos = (long)Math.Round(start * length),
                            endPos = (long)Math.Round(end * length),
                            // Unassigned stretches ship no region name; they are
                            // published under that name.
                            regionKey = key,
                            regionName = regionNames.GetValueOrDefault(key, key == "Unassigned" ? key : ""),
                            created_date = date
                        });
                    }
                }
            }
        }
        // Null when no stretch produced a row. The context names only the first kit, even when a
        // names update emitted rows for several.
        return rows.Count == 0
            ? null
            : new(Vendor, "EthnicitySegments", (IReadOnlyList<object>)rows,
                new Dictionary<string, string> { ["testGuid"] = kits[0] });
    }

    /// <summary>
    /// Requires the vendor host, then accepts painter paths. A new-API URL is accepted only if it
    /// is a subject URL or translates to a known endpoint that is not anchor-relative, mirroring
    /// the guards in Parse. Other URLs are accepted on substring markers, mostly case-sensitive.
    /// These markers are broader than the dispatch in Parse, so an accepted URL can still parse to
    /// null.
    /// </summary>
    public bool CanHandle(string url)
    {
        if (!VendorHost.Is(url, "ancestry.com")) return false;
        if (IsPainterUrl(url)) return true;
        if (IsNewApiUrl(url))
        {
            return SubjectKit(url) is not null
                || TranslateNewApiUrl(url) is { } t && !IsAnchorRelative(t);
        }
        return url.Contains("api/matchList") || url.Contains("matches/list") || url.Contains("matchesofmatches")
            || url.Contains("sharedmatches") || url.Contains("shared-matches")
            || url.Contains("sharedmatches-classic", StringComparison.OrdinalIgnoreCase)
            || url.Contains("treedata", StringComparison.OrdinalIgnoreCase) || url.Contains("completeTreeData")
            || url.Contains("/cluster/api/profileData/") || url.Contains("/api/matchSharedDna")
            || url.Contains("/api/probability") || url.Contains("probability/") || url.Contains("api/kinship")
            || url.Contains("api/commonAncestors") || url.Contains("/ancestorCouples", StringComparison.OrdinalIgnoreCase)
            || url.Contains("api/ethnicityComparison") || url.Contains("/ethnicity")
            || url.Contains("api/relationshipData") || url.Contains("api/sharedJourneys")
            || url.Contains("/list/api/tags/", StringComparison.OrdinalIgnoreCase) || url.Contains("/api/samples")
            || url.Contains("/dna/insights/api/dnaSubnav/tests", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fixed prefix of the newer matches API, matched case-insensitively by IsNewApiUrl.
    /// </summary>
    private const string NewApiMatchesPrefix = "/api/dna/matches/";

    /// <summary>
    /// Leading whitespace is ignored. Any body not starting with "{" or "[", such as HTML or an
    /// empty body, returns null before any JSON parsing. The later parsers get the trimmed body,
    /// while the painter and subject parsers get the original.
    /// </summary>
    public ParsedCapture? Parse(CapturedResponse response)
    {
        var trimmed = response.Body.TrimStart();
        if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '[')) return null;

        // url may be replaced by its translated form below, and every later marker test and
        // PathSegments call then works on the translated path.
        var url = response.Url;

        // Painter sub-paths are not translated by TranslateNewApiUrl — check this
        // before the kit-only shape and translate guard.
        if (IsPainterUrl(url)) return ParsePainter(url, response.Body);

        // New-API subject shape: root is a JSON object. Check before the anchor-relative guard.
        if (SubjectKit(url) is { } subjectKit) return ParseSubject(subjectKit, response.Body);

        // New-API shapes: translate before any marker test.
        if (IsNewApiUrl(url))
        {
            // Translation happens before any marker test because the new paths lack the old
            // markers. For example, relationships/data/{guid} becomes a relationshipDataCommon
            // path, which the next check then rejects as anchor-relative.
            if (TranslateNewApiUrl(url) is not { } translated) return null; // unknown sub-path
            url = translated;
        }
        if (IsAnchorRelative(url)) return null;

        // Segments come from the path alone (query removed). sharing is true when any segment is
        // "with", which marks the two-kit forms of endpoints that share a marker with single-kit
        // ones.
        var segs = PathSegments(url);
        var sharing = segs.Any(s => s.Equals("with", StringComparison.OrdinalIgnoreCase));

        // A translated ".../matchList/{A}/with/{B}/sharedMatches" has both "with" and
        // "api/matchList", so it goes to ParseIcw, whereas the same marker without "with" falls
        // through to ParseMatchList at the end.
        if (sharing && (url.Contains("api/matchList") || url.Contains("matchesofmatches")
            || url.Contains("sharedmatches") || url.Contains("shared-matches") || url.Contains("sharedmatches-classic", StringComparison.OrdinalIgnoreCase)))
            return ParseIcw(segs, trimmed);

        // Either the translated ethnicityComparison path, or the older form whose "with" path ends
        // in an "ethnicity" segment.
        if (url.Contains("api/ethnicityComparison")
            || (sharing && segs.Length > 0 && segs[^1].Equals("ethnicity", StringComparison.OrdinalIgnoreCase)))
            return ParseEthnicity(segs, trimmed);
        if (url.Contains("api/sharedJourneys")) return ParseSharedJourneys(segs, trimmed);
        if (url.Contains("api/relationshipData")) return ParseRelationshipData(segs, trimmed);
        if (url.Contains("/dna/insights/api/dnaSubnav/tests", StringComparison.OrdinalIgnoreCase)) return ParseDnaSubnavTests(trimmed);
        // A path ending in "samples" is the kit list. Matching on the last segment keeps
        // match-list URLs that merely contain a samples segment out of this branch.
        if (segs.Length > 0 && segs[^1].Equals("samples", StringComparison.OrdinalIgnoreCase)) return ParseKits(trimmed);
        // The single-kit treeData path must be caught here, because the broader case-insensitive
        // "treedata" test below would otherwise route it to ParseTree.
        if (!sharing && url.Contains("/list/api/treeData/", StringComparison.OrdinalIgnoreCase))
            return ParseTreeData(segs, trimmed);

        // Couple comparisons are two-kit paths ending in "ancestorCouples", and are checked before
        // the tree markers.
        if (sharing && segs[^1].Equals("ancestorCouples", StringComparison.OrdinalIgnoreCase))
            return ParseAncestorCouples(segs, trimmed);
        // Covers the compare-tree shapes, such as ".../{A}/with/{B}/completeTreeData". ParseTree
        // itself returns null without a "with" segment.
        if (url.Contains("treedata", StringComparison.OrdinalIgnoreCase) || url.Contains("completeTreeData"))
            return ParseTree(segs, trimmed);
        // Kinship and tag bodies only fill catalogues and always return null. Their effect shows
        // in later match-list labels and tag rows.
        if (url.Contains("api/kinship")) return ParseKinship(trimmed);
        if (url.Contains("/list/api/tags/", StringComparison.OrdinalIgnoreCase)) return ParseTags(trimmed);
        if (url.Contains("/cluster/api/profileData/")) return ParseProfileData(trimmed);

        if (url.Contains("api/commonAncestors")) return ParseCommonAncestors(segs, trimmed);
        // All three shared-DNA markers share one parser, which finds the GUID pair after
        // "matchSharedDna" or "probability".
        if (url.Contains("/api/matchSharedDna") || url.Contains("/api/probability") || url.Contains("probability/"))
            return ParseSharedDna(segs, trimmed);

        // Single-kit endpoints live under the same path family as the circle
        // endpoints, so the "with/" sub-path says which table a body belongs to.
        if ((url.Contains("api/matchList") || url.Contains("matches/list")) && !sharing)
            return ParseMatchList(segs, trimmed);

        // Paths accepted by CanHandle but matching no rule here produce nothing.
        return null;
    }

    /// <summary>
    /// The kit GUID is taken from the segment after "matchList", else after "samples", else is
    /// empty, and is uppercased. For example, ".../api/matchList/ab12-.../" yields "AB12-...". Rows
    /// are Ancestry_matchGroups per match, optional DNA_Tag rows, and one kit row.
    /// </summary>
    private ParsedCapture? ParseMatchList(string[] segs, string body)
    {
        var testGuid = (GuidAfter(segs, "matchList") ?? GuidAfter(segs, "samples") ?? string.Empty).ToUpperInvariant();
        // A body without a matchList array yields null, even if it carries totalPages.
        var matches = JObject.Parse(body)["matchList"] as JArray;
        if (matches is null) return null;

        var rows = new List<object>();
        foreach (JToken m in matches)
        {
            var shared = m["relationship"]?["sharedCentimorgans"];
            if (shared is null) continue; // a row Ancestry withheld the figure for
            // Match GUIDs are uppercased like the kit GUID, so both sides of a row compare
            // consistently. A missing sampleId becomes an empty string.
            var matchGuid = ((string?)m["sampleId"] ?? string.Empty).ToUpperInvariant();

            // Display, photo and admin fields are left blank, and numeric fields default to 0.
            // created_date holds the numeric createdDate as its decimal text, or null when it is
            // absent.
            var group = new DatabaseCore.Ancestry_matchGroups
            {
                testGuid = testGuid,
                matchGuid = matchGuid,
                matchTestDisplayName = string.Empty,
                matchTestAdminDisplayName = string.Empty,
                userPhoto = string.Empty,
                matchTestAdminUcdmId = string.Empty,
                subjectGender = string.Empty,
                confidence = (float?)m["relationship"]?["confidence"] ?? 0,
                sharedCentimorgans = (decimal)shared,
                sharedSegment = (int?)m["relationship"]?["numSharedSegments"] ?? 0,
                meiosisValue = (int?)m["relationship"]?["meiosis"] ?? 0,
                created_date = ((long?)m["createdDate"])?.ToString()
            };

            // Tags: keys "1"..."7" are the built-in flags, any other key is a
            // tag GUID resolved against the /list/api/tags/ catalogue.
            var tags = m["tags"] as JObject;
            // Flag keys count by presence alone: "1" viewed, "2" starred, "6" paternal, "7"
            // maternal. Only "3" supplies a value, the note text. Without a tags object, viewed
            // and starred are "False" and the other tag fields keep their defaults.
            if (tags is not null)
            {
                group.viewed = tags.ContainsKey("1") ? "True" : "False";
                group.starred = tags.ContainsKey("2") ? "True" : "False";
                group.note = (string?)tags["3"] ?? string.Empty;
                group.paternal = tags.ContainsKey("6");
                group.maternal = tags.ContainsKey("7");
                if (tags.ContainsKey("5"))
                {
                    // A label inconsistent with the match's own cM is dropped;
                    // everything else keeps Ancestry's wording.
                    var label = TranslateKinship((string?)tags["5"] ?? string.Empty);
                    // The label comes from TranslateKinship, so "PGD" becomes "1st cousin" and
                    // passes. "Z" becomes "sister", which is rejected at 800 cM because sister
                    // labels need 1,100 cM, leaving groupName unset.
                    if (label.Length > 0 && IsRelationshipLabelPlausible(label, group.sharedCentimorgans))
                        group.groupName = label;
                }
            }
            else
            {
                group.viewed = "False";
                group.starred = "False";
            }

            // Any cluster code other than "blocked" (in any case) becomes parentCluster, and an
            // empty code leaves it unset.
            var cluster = (string?)m["matchClusterCode"] ?? string.Empty;
            if (cluster.Length > 0 && !cluster.Equals("blocked", StringComparison.OrdinalIgnoreCase))
                group.parentCluster = cluster;

            // The match row is added before its tag rows, so each match's DNA_Tag rows directly
            // follow it in the list.
            rows.Add(group);

            // Account management private tags on this match
            if (m["tags"] is JContainer matchTags && tagLabels.Count > 0)
                foreach (JToken tag in matchTags)
                {
                    // For an object of tags the id is the property name; for an array it is the
                    // element text. Only ids present in the catalogue produce a row, which
                    // includes the built-in flag keys if the catalogue happens to list them.
                    var tagId = tag is JProperty property ? property.Name : tag.ToString();
                    if (!tagLabels.TryGetValue(tagId, out var tagName)) continue;
                    rows.Add(new DatabaseCore.DNA_Tag
                    {
                        company = "Ancestry",
                        testguid = testGuid,
                        matchguid = group.matchGuid,
                        name = tagName,
                        created_date = DateTime.Now.ToString("yyyy-MM-dd")
                    });
                }
        }
        // Null when no match carried sharedCentimorgans, even if the page listed matches. No kit
        // row is emitted then either.
        if (rows.Count == 0) return null;

        // Create the test's kit row in the same emit, named with the GUID.
        if (testGuid.Length > 0)
            rows.Add(new KitWithFallbackName(new DatabaseCore.DNA_Kits
            {
                company = "Ancestry",
                guid = testGuid,
                name = testGuid,
                created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            }));

        // The body is parsed a second time to read totalPages. The key is added only when the
        // value converts to an integer, which lets a caller decide whether to fetch more pages.
        var ctx = new Dictionary<string, string> { ["testGuid"] = testGuid };
        if ((int?)JObject.Parse(body)["totalPages"] is { } totalPages)
            ctx["totalPages"] = totalPages.ToString();
        return new(Vendor, "MatchList", rows, ctx);
    }

    /// <summary>
    /// Expects ".../{test}/with/{match}/...": "with" must have a segment on both sides, or the
    /// result is null. For example, segments [.., matchList, A, with, B, sharedMatches] give
    /// testGuid A and matchGuid B, both uppercased.
    /// </summary>
    private ParsedCapture? ParseIcw(string[] segs, string body)
    {
        var withAt = Array.FindIndex(segs, static s => s.Equals("with", StringComparison.OrdinalIgnoreCase));
        if (withAt < 1 || withAt >= segs.Length - 1) return null;

        var matchGuid = segs[withAt + 1].ToUpperInvariant();
        var testGuid = segs[withAt - 1].ToUpperInvariant();

        var root = JObject.Parse(body);
        if (root["matchList"] is not JArray items) return null;

        // Paged endpoints get pages back until AlnoTro sees the last one.
        var lastPage = !bool.TryParse(root["isLastPage"]?.ToString(), out var lp) || lp;
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        var rows = new List<object>();
        foreach (JToken item in items)
        {
            // Entries without a sampleId are skipped. The shared figures come from
            // relationship.matchInCommon and stay null when that block or a field is missing.
            var icw = ((string?)item["sampleId"] ?? string.Empty).ToUpperInvariant();
            if (icw.Length == 0) continue;
            JToken? common = item["relationship"]?["matchInCommon"];
            var meiosis = (int?)common?["meiosis"];
            var confidence = (decimal?)common?["confidence"];
            var cm = (decimal?)common?["sharedCentimorgans"];
            var segments = (int?)common?["numSharedSegments"];

            // One row per direction.
            rows.Add(new DatabaseCore.Ancestry_ICW
            {
                icwid = icw,
                matchid = matchGuid,
                meiosis = meiosis,
                confidence = confidence,
                sharedCentimorgans = cm,
                numSharedSegments = segments,
                created_date = date
            });
            // The mirrored row stores the same figures with icwid and matchid swapped, so a lookup
            // from either match finds the pair. Each list entry yields two rows.
            rows.Add(new DatabaseCore.Ancestry_ICW
            {
                matchid = icw,
                icwid = matchGuid,
                meiosis = meiosis,
                confidence = confidence,
                sharedCentimorgans = cm,
                numSharedSegments = segments,
                created_date = date
            });
        }

        var ctx = new Dictionary<string, string> { ["matchGuid"] = matchGuid, ["testGuid"] = testGuid };
        // isLastPage is read as text. A missing or unparseable value counts as the last page, and
        // only a value parsing as false ("false" in any case) leaves the flag off.
        if (lastPage) ctx["isLastPage"] = "true";
        // Returned even with no rows, so the page context and last-page flag still reach the
        // caller.
        return new(Vendor, "ICW", rows, ctx);
    }

    /// <summary>
    /// Uses the "with" guard and GUID order of ParseIcw. People come from
    /// match.linkedTree.pedigree.rootPerson, starting at Relationship-ID 1 with gender "U".
    /// </summary>
    private ParsedCapture? ParseTree(string[] segs, string body)
    {
        var withAt = Array.FindIndex(segs, static s => s.Equals("with", StringComparison.OrdinalIgnoreCase));
        if (withAt < 1 || withAt >= segs.Length - 1) return null;

        var matchGuid = segs[withAt + 1].ToUpperInvariant();
        var testGuid = segs[withAt - 1].ToUpperInvariant();

        JToken? linked = JObject.Parse(body).SelectToken("match.linkedTree");
        JToken? root = linked?.SelectToken("pedigree.rootPerson");
        // After the people, an AncestryCompareUpdate row is always appended. It marks a tree as
        // present, and carries treeId and linkedPersonId, only when at least one person was
        // collected; otherwise both are null.
        var people = new List<object>();
        if (root is not null && root.Type != JTokenType.Null)
            CollectPedigree(root, matchGuid, 1, "U", people);

        // The two-GUID update rides along with the tree rows, even for a match
        // that has no tree.
        var rows = new List<object>(people)
        {
            new AncestryCompareUpdate(testGuid, matchGuid, people.Count > 0,
                people.Count > 0 ? Str(linked?.SelectToken("treeId")) : null,
                people.Count > 0 ? Str(linked?.SelectToken("linkedPersonId")) : null)
        };
        return new(Vendor, "Tree", rows, new Dictionary<string, string>
        {
            ["matchGuid"] = matchGuid,
            ["testGuid"] = testGuid
        });
    }

    /// <summary>
    /// The whole body is kept as one AncestryTreeDataJson row rather than split up. Only a
    /// non-empty JSON object is accepted, and the kit GUID after "treeData" may be empty without
    /// stopping the emit.
    /// </summary>
    private ParsedCapture? ParseTreeData(string[] segs, string body)
    {
        var testGuid = (GuidAfter(segs, "treeData") ?? string.Empty).ToUpperInvariant();
        var root = JToken.Parse(body) as JObject;
        if (root is null || !root.HasValues) return null;
        return new(Vendor, "TreeData", new object[] { new AncestryTreeDataJson(body) }, new Dictionary<string, string>
        {
            ["testGuid"] = testGuid
        });
    }

    /// <summary>
    /// Same "with" guard and uppercased GUID pair as ParseTree. A non-object root returns null,
    /// while a missing ancestorCouples array still yields the compare update row alone.
    /// </summary>
    private ParsedCapture? ParseAncestorCouples(string[] segs, string body)
    {
        var withAt = Array.FindIndex(segs, static s => s.Equals("with", StringComparison.OrdinalIgnoreCase));
        if (withAt < 1 || withAt >= segs.Length - 1) return null;

        var testGuid = segs[withAt - 1].ToUpperInvariant();
        var matchGuid = segs[withAt + 1].ToUpperInvariant();

        var root = JToken.Parse(body) as JObject;
        if (root is null) return null;

        var couples = new List<DatabaseCore.AncestryAncestorCouple>();
        if (root["ancestorCouples"] is JArray couplesArr)
        {
            // A missing father or mother yields empty strings and false flags for that side.
            // FatherIsMale and MotherIsFemale are true exactly when that parent's token exists and
            // is not JSON null.
            foreach (var couple in couplesArr)
            {
                var father = couple.SelectToken("father");
                var mother = couple.SelectToken("mother");
                couples.Add(new DatabaseCore.AncestryAncestorCouple
                {
                    TestGuid = testGuid,
                    MatchGuid = matchGuid,
                    // Father
                    FatherAmtGid = Str(father?.SelectToken("amtGid.v")) ?? "",
                    FatherBigTreeGid = Str(father?.SelectToken("bigTreeGid.v")) ?? "",
                    FatherKinshipPathToSampleId = Str(father?.SelectToken("kinshipPathToSampleId")) ?? "",
                    FatherKinshipPathFromSampleToMatch = Str(father?.SelectToken("kinshipPathFromSampleToMatch")) ?? "",
                    FatherPotential = Bool(father?.SelectToken("potential")),
                    FatherInMatchTree = Bool(father?.SelectToken("inMatchTree")),
                    FatherInBestContributorTree = Bool(father?.SelectToken("inBestContributorTree")),
                    FatherDisplayName = Str(father?.SelectToken("personData.displayName")) ?? "",
                    FatherBirthYear = Str(father?.SelectToken("personData.birthYear")) ?? "",
                    FatherDeathYear = Str(father?.SelectToken("personData.deathYear")) ?? "",
                    FatherIsMale = father is not null && father.Type != JTokenType.Null,
                    FatherNotFound = Bool(father?.SelectToken("personData.notFound")),
                    FatherVeiled = Bool(father?.SelectToken("personData.veiled")),
                    FatherRelationshipToSampleId = Str(father?.SelectToken("relationshipToSampleId")) ?? "",
                    FatherRelationshipFromSampleToMatch = Str(father?.SelectToken("relationshipFromSampleToMatch")) ?? "",
                    // Mother
                    MotherAmtGid = Str(mother?.SelectToken("amtGid.v")) ?? "",
                    MotherBigTreeGid = Str(mother?.SelectToken("bigTreeGid.v")) ?? "",
                    MotherKinshipPathToSampleId = Str(mother?.SelectToken("kinshipPathToSampleId")) ?? "",
                    MotherKinshipPathFromSampleToMatch = Str(mother?.SelectToken("kinshipPathFromSampleToMatch")) ?? "",
                    MotherPotential = Bool(mother?.SelectToken("potential")),
                    MotherInMatchTree = Bool(mother?.SelectToken("inMatchTree")),
                    MotherInBestContributorTree = Bool(mother?.SelectToken("inBestContributorTree")),
                    MotherDisplayName = Str(mother?.SelectToken("personData.displayName")) ?? "",
                    MotherBirthYear = Str(mother?.SelectToken("personData.birthYear")) ?? "",
                    MotherDeathYear = Str(mother?.SelectToken("personData.deathYear")) ?? "",
                    MotherIsFemale = mother is not null && mother.Type != JTokenType.Null,
                    MotherNotFound = Bool(mother?.SelectToken("personData.notFound")),
                    MotherVeiled = Bool(mother?.SelectToken("personData.veiled")),
                    MotherRelationshipToSampleId = Str(mother?.SelectToken("relationshipToSampleId")) ?? "",
                    MotherRelationshipFromSampleToMatch = Str(mother?.SelectToken("relationshipFromSampleToMatch")) ?? ""
                });
            }
        }

        // The compare update here always carries false and no tree ids, unlike ParseTree's, which
        // reports the tree it found.
        var rows = new List<object>(couples)
        {
            new AncestryCompareUpdate(testGuid, matchGuid, false, null, null)
        };
        return new(Vendor, "AncestorCouples", rows, new Dictionary<string, string>
        {
            ["matchGuid"] = matchGuid,
            ["testGuid"] = testGuid
        });
    }

    /// <summary>Flattens a pedigree tree in Relationship-ID order: 1 is the
    /// person, x2 is x's father, x2+1 x's mother.</summary>
    private static void CollectPedigree(JToken person, string matchid, int relid, string gender, List<object> results)
    {
        // A null or missing parent ends that branch. Rows are added in pre-order: the person, then
        // the whole father line, then the whole mother line.
        if (person is null || person.Type == JTokenType.Null) return;
        results.Add(new DatabaseCore.Ancestry_matchTrees
        {
            matchid = matchid,
            personId = Str(person.SelectToken("id")),
            surname = Str(person.SelectToken("lastName")),
            given = Str(person.SelectToken("firstName")),
            subjectGender = gender,
            birthdate = Str(person.SelectToken("birth.date")),
            birthplace = Str(person.SelectToken("birth.location.name")),
            deathdate = Str(person.SelectToken("death.date")),
            deathplace = Str(person.SelectToken("death.location.name")),
            fatherId = Str(person.SelectToken("parents.father.id")),
            motherId = Str(person.SelectToken("parents.mother.id")),
            source = "Ancestry",
            created_date = DateTime.Now.ToString("yyyy-MM-dd"),
            relid = relid.ToString(),
            sync = "0"
        });

        // Doubling numbers the ancestors: the root is 1, its father 2 and mother 3, and the
        // mother's father 6 and mother 7. Fathers are tagged "M" and mothers "F".
        CollectPedigree(person.SelectToken("parents.father"), matchid, 2 * relid, "M", results);
        CollectPedigree(person.SelectToken("parents.mother"), matchid, 2 * relid + 1, "F", results);
    }

    /// <summary>
    /// The root object is keyed by match GUID, uppercased here. Non-object values are skipped, and
    /// string fields missing from a profile come through as null.
    /// </summary>
    private ParsedCapture? ParseProfileData(string body)
    {
        var root = JObject.Parse(body);
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        var rows = new List<object>();
        foreach (JProperty entry in root.Properties())
        {
            if (entry.Value is not JObject profile) continue;
            rows.Add(new DatabaseCore.Ancestry_MatchProfile
            {
                matchGuid = entry.Name.ToUpperInvariant(),
                matchUcdmid = (string?)profile["matchUcdmid"],
                matchName = (string?)profile["matchName"],
                managedUcdmid = (string?)profile["managedUcdmid"],
                managedName = (string?)profile["managedName"],
                displayGender = (string?)profile["displayGender"],
                photoUrl = (string?)profile["photoUrl"],
                created_date = date
            });
        }
        // Profile rows carry their own GUIDs, so no capture context is needed.
        return rows.Count > 0 ? new(Vendor, "Profile", rows, ParsedCapture.EmptyContext) : null;
    }

    /// <summary>
    /// ExtractPair supplies the kit and match GUIDs, and the body is ignored unless both are found.
    /// </summary>
    private ParsedCapture? ParseSharedDna(string[] segs, string body)
    {
        (var testGuid, var matchGuid) = ExtractPair(segs);
        if (testGuid.Length == 0 || matchGuid.Length == 0) return null;

        JObject root = JObject.Parse(body);

        // A response with no sharedDna block may carry the figures at the top level.
        var block = root.SelectToken("matchProbabilityToSampleId.sharedDna");
        // Without a sharedDna block, top-level figures are used when sharedCentimorgans is
        // present. Missing numbers read as 0 through Dec, and the segment and meiosis counts are
        // truncated to int. With neither source present, the result is null.
        if (block is null || block.Type == JTokenType.Null)
        {
            if (root["sharedCentimorgans"] is not null)
                return new(Vendor, "MatchList", new object[]
                {
                    new AncestrySharedDnaUpdate(testGuid, matchGuid,
                        Dec(root["totalSharedCentimorgans"]), Dec(root["longestSharedSegment"]),
                        Dec(root["sharedCentimorgans"]), (int)Dec(root["numSharedSegments"]),
                        (int)Dec(root["meiosis"]))
                }, new Dictionary<string, string> { ["testGuid"] = testGuid, ["matchGuid"] = matchGuid });
            return null;
        }

        // The block's figures fill a match row like the match list's, defaulting to 0, under the
        // same "MatchList" capture kind, so both paths feed one table.
        var group = new DatabaseCore.Ancestry_matchGroups
        {
            testGuid = testGuid,
            matchGuid = matchGuid,
            matchTestDisplayName = string.Empty,
            matchTestAdminDisplayName = string.Empty,
            userPhoto = string.Empty,
            matchTestAdminUcdmId = string.Empty,
            subjectGender = string.Empty,
            totalSharedCentimorgans = (decimal?)block["totalSharedCentimorgans"] ?? 0,
            longestSegmentCentimorgans = (decimal?)block["longestSharedSegment"] ?? 0,
            sharedCentimorgans = (decimal?)block["sharedCentimorgans"] ?? 0,
            sharedSegment = (int?)block["numSharedSegments"] ?? 0,
            meiosisValue = (int?)block["meiosis"] ?? 0,
            confidence = (float?)block["confidence"] ?? 0
        };

        // autoCluster follows the same rule as matchClusterCode in ParseMatchList: anything but
        // empty or "blocked" becomes parentCluster.
        var cluster = (string?)block["autoCluster"] ?? string.Empty;
        if (cluster.Length > 0 && !cluster.Equals("blocked", StringComparison.OrdinalIgnoreCase))
            group.parentCluster = cluster;

        return new(Vendor, "MatchList", new object[] { group }, new Dictionary<string, string>
        {
            ["testGuid"] = testGuid,
            ["matchGuid"] = matchGuid
        });
    }

    /// <summary>
    /// Expects a JSON array of ids after a commonAncestors path with a kit GUID. Blank entries are
    /// dropped, the rest are uppercased, and an empty result returns null.
    /// </summary>
    private ParsedCapture? ParseCommonAncestors(string[] segs, string body)
    {
        var testGuid = (GuidAfter(segs, "commonAncestors") ?? string.Empty).ToUpperInvariant();
        if (testGuid.Length == 0 || JToken.Parse(body) is not JArray people) return null;
        var ids = people.Select(t => ((string?)t ?? string.Empty).ToUpperInvariant()).Where(s => s.Length > 0).ToList();
        if (ids.Count <= 0) return null;

        return new(Vendor, "CommonAncestors", new object[] { new AncestryCommonAncestorsUpdate(testGuid, ids) }, new Dictionary<string, string>
        {
            ["testGuid"] = testGuid
        });
    }

    private ParsedCapture? ParseEthnicity(string[] segs, string body)
    {
        // The segment after "with" is the compared match. Percent rows and the matchGuid context
        // key both use it, while the GUID before "with" is not read.
        var testGuid = (GuidAfter(segs, "with") ?? string.Empty).ToUpperInvariant();
        if (testGuid.Length == 0) return null;
        if (JObject.Parse(body)["ethnicityComparisons"] is not JArray items) return null;

        var date = DateTime.Now.ToString("yyyy-MM-dd");
        var regions = new List<DatabaseCore.Ancestry_EthnicityRegion>();
        var percents = new List<DatabaseCore.Ancestry_MatchEthnicityRegion>();
        foreach (JToken item in items)
        {
            // Items without a key are skipped. macroRegionKey prefers the sample's value and falls
            // back to the match's. version goes through Dec and is truncated to int.
            var key = Str(item.SelectToken("key")) ?? string.Empty;
            if (key.Length == 0) continue;
            regions.Add(new DatabaseCore.Ancestry_EthnicityRegion
            {
                regionKey = key,
                regionDisplayName = Str(item.SelectToken("regionDisplayName")),
                macroRegionKey = Str(item.SelectToken("sampleEthnicity.macroRegionKey")) ?? Str(item.SelectToken("matchEthnicity.macroRegionKey")),
                macroRegionDisplayName = Str(item.SelectToken("macroRegionDisplayName")),
                version = (int)Dec(item.SelectToken("version"))
            });
            // Truncation turns "12.7" into 12. A zero or missing percent stores no percent row,
            // though the region row is still recorded.
            var percent = (int)Dec(item.SelectToken("matchPercent"));
            if (percent > 0)
                percents.Add(new DatabaseCore.Ancestry_MatchEthnicityRegion { matchGuid = testGuid, regionKey = key, percent = percent, created_date = date });
        }
        // Null when no item had a key. Otherwise regions and percents travel together in one
        // AncestryMatchEthnicity row.
        if (regions.Count == 0) return null;

        return new(Vendor, "Ethnicity", new object[] { new AncestryMatchEthnicity(testGuid, regions, percents) }, new Dictionary<string, string>
        {
            ["matchGuid"] = testGuid
        });
    }

    private ParsedCapture? ParseSharedJourneys(string[] segs, string body)
    {
        // For a translated ".../sharedJourneys/{A}/with/{B}", A is the kit and B the match. Both
        // must be present.
        var testGuid = (GuidAfter(segs, "sharedJourneys") ?? string.Empty).ToUpperInvariant();
        var matchGuid = (GuidAfter(segs, "with") ?? string.Empty).ToUpperInvariant();
        if (testGuid.Length == 0 || matchGuid.Length == 0) return null;
        if (JObject.Parse(body)["journeys"] is not JArray journeys) return null;

        var date = DateTime.Now.ToString("yyyy-MM-dd");
        var rows = new List<DatabaseCore.Ancestry_SharedJourneys>();
        foreach (JToken journey in journeys)
            rows.Add(new DatabaseCore.Ancestry_SharedJourneys
            {
                testGuid = testGuid,
                matchGuid = matchGuid,
                journeyId = Str(journey.SelectToken("id")),
                displayName = Str(journey.SelectToken("displayName")),
                created_date = date
            });
        // An empty journeys array returns null. Otherwise all journeys are wrapped in one
        // AncestrySharedJourneysRow.
        if (rows.Count == 0) return null;

        return new(Vendor, "Journeys", new object[] { new AncestrySharedJourneysRow(testGuid, matchGuid, rows) }, new Dictionary<string, string>
        {
            ["testGuid"] = testGuid,
            ["matchGuid"] = matchGuid
        });
    }

    /// <summary>
    /// The body is an object keyed by match GUID. Each entry becomes one AncestryRelationshipUpdate
    /// carrying its prediction rows.
    /// </summary>
    private ParsedCapture? ParseRelationshipData(string[] segs, string body)
    {
        var testGuid = (GuidAfter(segs, "relationshipData") ?? string.Empty).ToUpperInvariant();
        if (testGuid.Length == 0) return null;

        var date = DateTime.Now.ToString("yyyy-MM-dd");
        var rows = new List<object>();

        // Each key is a match's GUID, not a fixed property name.
        foreach (JProperty guidProp in JObject.Parse(body).Properties())
        {
            if (guidProp.Value is not JObject box) continue;
            var matchGuid = guidProp.Name.ToUpperInvariant();
            // Shared cM is read once and used to screen both the assignment and every predicted
            // label.
            var sharedCm = Dec(box["sharedCm"]);

            var predictions = CollectPredictions(box["predictedKinshipPaths"] as JArray,
                testGuid, matchGuid, sharedCm, date);

            // An implausible assignment is blanked rather than dropped, so the update still
            // carries its other figures. For example, "grandson" at 300 cM becomes "".
            var assignment = Str(box["assignment"]) ?? string.Empty;
            if (!IsRelationshipLabelPlausible(assignment, sharedCm)) assignment = string.Empty;
            // Paternal and maternal flags compare case-insensitively. Any other parentSide value,
            // including a missing one, leaves both false.
            var parentSide = Str(box["parentSide"]) ?? string.Empty;
            rows.Add(new AncestryRelationshipUpdate(testGuid, matchGuid, assignment,
                parentSide.Equals("PATERNAL", StringComparison.OrdinalIgnoreCase),
                parentSide.Equals("MATERNAL", StringComparison.OrdinalIgnoreCase),
                (int)Dec(box["percentDna"]), sharedCm,
                predictions));
        }
        if (rows.Count == 0) return null;
        return new(Vendor, "Predictions", rows, new Dictionary<string, string>
        {
            ["testGuid"] = testGuid
        });
    }

    /// <summary>Reads the leaf paths under each <c>distributionProbability</c> group,
    /// numbering the groups from 0.</summary>
    private static List<DatabaseCore.Ancestry_RelationshipPredictions> CollectPredictions(JArray? groups,
        string testGuid, string matchGuid, decimal sharedCm, string createdDate)
    {
        // A null or non-array input yields an empty list, not null, so callers can always attach
        // the result.
        var rows = new List<DatabaseCore.Ancestry_RelationshipPredictions>();
        if (groups is null) return rows;

        // group counts every element, including skipped ones, so predictionRank is the element's
        // position in the array. For [non-object, {probability 0}, {probability 40}], rows from
        // the third get rank 2.
        var group = 0;
        foreach (JToken token in groups)
        {
            if (token is not JObject box) { group++; continue; }
            // Probabilities go through Dec, and a string like "40" is truncated to 40.
            var probability = (int)Dec(box["distributionProbability"]);
            if (probability <= 0) { group++; continue; } // a zero bin carries no odds

            // Leaf paths are every path Ancestry gave into the bin.
            if (box["pathsToMatch"] is JArray paths)
                foreach (JToken path in paths)
                {
                    var label = Str(path.SelectToken("label"));
                    // Each path is screened on its own label against the pair's shared cM. A blank
                    // label passes, because the check lets through anything it can't judge.
                    if (!IsRelationshipLabelPlausible(label, sharedCm)) continue;
                    rows.Add(new DatabaseCore.Ancestry_RelationshipPredictions
                    {
                        testGuid = testGuid,
                        matchGuid = matchGuid,
                        label = label,
                        path = Str(path.SelectToken("path")),
                        distributionProbability = probability,
                        predictionRank = group,
                        created_date = createdDate
                    });
                }
            group++;
        }
        return rows;
    }

    private ParsedCapture? ParseDnaSubnavTests(string body)
    {
        // The kit list arrives either as a bare array or inside a dnaSamplesData property. Any
        // other shape returns null.
        var parsed = JToken.Parse(body);
        var list = parsed as JArray ?? (parsed as JObject)?["dnaSamplesData"] as JArray;
        if (list is null) return null;

        var rows = new List<object>();
        foreach (JToken entry in list)
        {
            // Entries without a testGuid are skipped. Kept GUIDs are uppercased, and name and role
            // may stay null.
            var guid = Str(entry.SelectToken("testGuid"));
            if (guid is null or { Length: 0 }) continue;
            rows.Add(new DatabaseCore.DNA_Kits
            {
                company = "Ancestry",
                guid = guid.ToUpperInvariant(),
                name = Str(entry.SelectToken("subjectName")),
                role = Str(entry.SelectToken("role")),
                created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            });
        }
        return rows.Count > 0 ? new(Vendor, "Kits", rows, ParsedCapture.EmptyContext) : null;
    }

    /// <summary>
    /// Recognises ".../{guid}/user/subject" under the new matches prefix, with "user" and "subject"
    /// in any case. The segment before "user" must parse as a GUID and is returned uppercased.
    /// </summary>
    private static string? SubjectKit(string url)
    {
        if (!IsNewApiUrl(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var segs = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length < 2 || !SegEq(segs[^1], "subject") || !SegEq(segs[^2], "user"))
            return null;
        if (segs.Length < 3 || !Guid.TryParse(segs[^3], out _)) return null;
        return segs[^3].ToUpperInvariant();
    }

    private ParsedCapture? ParseSubject(string kit, string body)
    {
        // Only an object with a non-empty name yields a kit row, named from that field.
        if (JToken.Parse(body) is not JObject root)
            return null;
        if (Str(root["name"]) is not { Length: > 0 } name)
            return null;
        var row = new DatabaseCore.DNA_Kits
        {
            company = "Ancestry",
            guid = kit,
            name = name,
            created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        return new(Vendor, "Kits", new object[] { row }, ParsedCapture.EmptyContext);
    }

    private ParsedCapture? ParseKits(string body)
    {
        // Only samples.complete is read. Each entry with a testGuid becomes an Ancestry_Profiles
        // row, even though the capture kind is "Kits".
        if (JObject.Parse(body).SelectToken("samples.complete") is not JArray samples) return null;
        var rows = new List<object>();
        foreach (JToken sample in samples)
        {
            var guid = (Str(sample.SelectToken("testGuid")) ?? string.Empty).ToUpperInvariant();
            if (guid.Length == 0) continue;
            rows.Add(new DatabaseCore.Ancestry_Profiles
            {
                guid = guid,
                name = Str(sample.SelectToken("displayName"))
            });
        }
        return rows.Count > 0 ? new(Vendor, "Kits", rows, ParsedCapture.EmptyContext) : null;
    }

    /// <summary>
    /// Relationship labels Ancestry assigned where shared DNA could not support them:
    /// first-degree labels below 2,000 cM, sibling labels below 1,100 cM, and the
    /// grandparent, aunt/uncle and niece/nephew band below 500 cM.
    /// Anything not on a list is left alone rather than guessed at.
    /// </summary>
    internal static bool IsRelationshipLabelPlausible(string? label, decimal sharedCm)
    {
        // Blank labels, or cM of zero or less, pass untouched, as do labels on no list. Known
        // labels are trimmed and lowercased before matching, so " Sister " at 1,050 cM fails,
        // while "sister" at 1,200 cM passes.
        if (string.IsNullOrWhiteSpace(label) || sharedCm <= 0) return true;
        return label.Trim().ToLowerInvariant() switch
        {
            "mother" or "father" or "parent" or "son" or "daughter" or "child" or "self" or "twin" => sharedCm >= 2000,
            "sister" or "brother" or "sibling" => sharedCm >= 1100,
            "nephew" or "grandson" or "uncle" or "niece" or "aunt" or "half sister" or "grandmother"
                or "grandfather" or "grandparent" or "half brother" or "half sibling" or "niece/nephew"
                or "granddaughter" or "grandchild" or "aunt/uncle" => sharedCm >= 500,
            _ => true,
        };
    }

    private ParsedCapture? ParseTags(string body)
    {
        // Account management tags (/list/api/tags/{guid}) — accept either the
        // complete resource (object keyed by tag GUID) or a keyed array, and
        // remember the id→name catalogue for tagIds on every matchList page.
        JToken root = JToken.Parse(body);
        // In the object form a value is either the label string itself or an object with a "label"
        // field. Empty labels are ignored, and a repeated id overwrites the earlier label.
        if (root is JObject tagsById)
        {
            foreach (JProperty tag in tagsById.Properties())
            {
                string? label;
                if (tag.Value.Type != JTokenType.String)
                {
                    label = tag.Value is JObject tagObject ? Str(tagObject["label"]) : null;
                }
                else label = (string?)tag.Value;

                if (!string.IsNullOrEmpty(label))
                {
                    tagLabels[tag.Name] = label;
                }
            }
        }
        else if (root is JArray tagList)
        {
            // In the array form each element needs a non-empty tagId and label. The indexer lets
            // later entries win.
            foreach (JToken item in tagList)
            {
                var tagId = Str(item.SelectToken("tagId"));
                if (tagId is not { Length: > 0 }) continue;
                var label = Str(item.SelectToken("label"));
                if (label is { Length: > 0 }) tagLabels[tagId] = label;
            }
        }

        return null; // catalogue only; no standalone persist
    }

    /// <summary>
    /// String-valued properties overwrite or add kin entries, including the seeded defaults.
    /// Non-string values are ignored, and the method never emits rows.
    /// </summary>
    private ParsedCapture? ParseKinship(string body)
    {
        var root = JObject.Parse(body);
        if (root is null) return null;
        foreach (JProperty prop in root.Properties())
        {
            if (prop.Value.Type != JTokenType.String) continue;
            kin[prop.Name] = (string?)prop.Value ?? string.Empty;
        }
        return null; // catalogue only; no standalone persist
    }

    /// <summary>
    /// Ancestry ships kinship codes rather than labels. An unknown code stays as
    /// the code.
    /// </summary>
    private string TranslateKinship(string code)
    {
        // Blank codes give an empty label, which ParseMatchList treats as no label. A catalogue
        // phrase wins over parsing, and ParseKinshipCode returns unknown shapes unchanged.
        if (string.IsNullOrWhiteSpace(code)) return string.Empty;
        if (kin.TryGetValue(code, out var phrase)) return phrase;
        return ParseKinshipCode(code);
    }

    /// <summary>
    /// Str returns null for a missing token or JSON null. Bool is true only for an actual JSON
    /// true, so the string "true" reads as false.
    /// </summary>
    private static string? Str(JToken? t) => t is not null && t.Type != JTokenType.Null ? (string)t! : null;
    private static bool Bool(JToken? t) => t is not null && t.Type == JTokenType.Boolean && (bool)t!;

    /// <summary>
    /// The new API's matches endpoints: the kit GUID and its sub-path follow the fixed prefix.
    /// </summary>
    private static bool IsNewApiUrl(string url)
        => url.Contains(NewApiMatchesPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for shapes whose root does not name the subject.
    /// </summary>
    private static bool IsAnchorRelative(string url)
        => url.Contains("/relationshipDataCommon/", StringComparison.OrdinalIgnoreCase);

    private static bool SegEq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rewrites a new-API URL into the matching older endpoint path, anchor GUID first.
    /// Null for sub-paths with no known counterpart.
    /// </summary>
    internal static string? TranslateNewApiUrl(string url)
    {
        // Finds consecutive "api", "dna", "matches" segments, case-insensitively. The GUID after
        // them is the anchor, and the remaining segments select an older path. For example,
        // ".../api/dna/matches/{A}/relationships/sharedDna/{B}" becomes
        // "/discoveryui-matchesservice/api/matchSharedDna/{A}/{B}".
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            return null;
        var segs = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var at = -1;
        // "/api/dna/matches/" is three segments, so the anchor sits three after "api".
        // Find it rather than hard-code it.
        for (var i = 2; i < segs.Length; i++)
            if (SegEq(segs[i - 2], "api") && SegEq(segs[i - 1], "dna") && SegEq(segs[i], "matches")) { at = i + 1; break; }
        // at stays -1 when the prefix is absent. A prefix at the very end leaves no anchor
        // segment.
        if (at <= 0 || at >= segs.Length)
            return null;
        var anchor = segs[at];
        if (!Guid.TryParse(anchor, out _))
            return null;
        // rest holds the segments after the anchor. G checks that the segment at an index parses
        // as a GUID, and is only called once the pattern has fixed the length.
        var rest = segs[(at + 1)..];
        bool G(int i) => Guid.TryParse(rest[i], out _);
        // Patterns must match the remaining segments exactly. Extra or missing segments, or a
        // non-GUID where one is required, fall to null.
        var sub = rest switch
        {
            [var s] when SegEq(s, "matches") => $"/discoveryui-matches/parents/list/api/matchList/{anchor}",
            [var s, var w, var g] when SegEq(s, "matches") && SegEq(w, "with") && G(2) => $"/discoveryui-matches/parents/list/api/matchList/{anchor}/with/{g}/sharedMatches",
            [var s, var w, var g, var s2] when SegEq(s, "matches") && SegEq(w, "with") && G(2) && SegEq(s2, "shared") => $"/discoveryui-matches/parents/list/api/matchList/{anchor}/with/{g}/sharedMatches",
            [var c, var d] when SegEq(c, "clusters") && SegEq(d, "profileData") => $"/discoveryui-matches/cluster/api/profileData/{anchor}",
            [var r, var d] when SegEq(r, "relationships") && SegEq(d, "data") => $"/discoveryui-matches/parents/list/api/relationshipData/{anchor}",
            [var r, var d, var g] when SegEq(r, "relationships") && SegEq(d, "data") && G(2) => $"/discoveryui-matches/parents/list/api/relationshipDataCommon/{anchor}/{g}",
            [var r, var k] when SegEq(r, "relationships") && SegEq(k, "kinship") => $"/discoveryui-matches/parents/list/api/kinship/{anchor}",
            [var r, var d, var g] when SegEq(r, "relationships") && SegEq(d, "sharedDna") && G(2) => $"/discoveryui-matchesservice/api/matchSharedDna/{anchor}/{g}",
            [var r, var d] when SegEq(r, "trees") && SegEq(d, "data") => $"/discoveryui-matches/parents/list/api/treeData/{anchor}",
            [var r, var t] when SegEq(r, "tags") && SegEq(t, "custom") => $"/discoveryui-matches/parents/list/api/tags/{anchor}",
            [var r] when SegEq(r, "commonAncestors") => $"/discoveryui-matches/parents/list/api/commonAncestors/{anchor}",
            [var r, var c, var g, var d] when SegEq(r, "trees") && SegEq(c, "compare") && G(2) && SegEq(d, "complete") => $"/discoveryui-matches/parents/compare/api/{anchor}/with/{g}/completeTreeData",
            [var r, var c, var g, var d] when SegEq(r, "commonAncestors") && SegEq(c, "compare") && G(2) && SegEq(d, "data") => $"/discoveryui-matches/parents/compare/api/{anchor}/with/{g}/ancestorCouples",
            [var o, var e, var g] when SegEq(o, "origins") && SegEq(e, "ethnicityComparison") && G(2) => $"/discoveryui-matchesservice/api/ethnicityComparison/{anchor}/with/{g}",
            [var o, var j, var g] when SegEq(o, "origins") && SegEq(j, "sharedJourneys") && G(2) => $"/discoveryui-matchesservice/api/sharedJourneys/{anchor}/with/{g}",
            _ => null
        };
        // UriBuilder keeps the scheme, host, port and query of the original URL and replaces only
        // the path.
        return sub is null ? null : new UriBuilder(uri) { Path = sub }.Uri.AbsoluteUri;
    }

    /// <summary>Numeric fields may arrive as JSON strings.</summary>
    private static decimal Dec(JToken? t) => t?.Type switch
    {
        JTokenType.Float or JTokenType.Integer => (decimal)t!,
        JTokenType.String => decimal.TryParse((string?)t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0,
        _ => 0
    };

    private static string[] PathSegments(string url)
    {
        var path = url.Split('?')[0];
        // Strip scheme and host.
        var schemeAt = path.IndexOf("://", StringComparison.Ordinal);
        if (schemeAt >= 0)
        {
            var hostEnd = path.IndexOf('/', schemeAt + 3);
            path = hostEnd >= 0 ? path[hostEnd..] : string.Empty;
        }
        return path.Split('/', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Uses the first segment equal to the keyword, in any case, and returns the segment after it
    /// unchecked, or null when the keyword is absent or last.
    /// </summary>
    private static string? GuidAfter(string[] segs, string keyword)
    {
        var i = Array.FindIndex(segs, s => s.Equals(keyword, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < segs.Length ? segs[i + 1] : null;
    }

    /// <summary>
    /// Tries "matchSharedDna", then "probability". The kit is the segment right after the keyword,
    /// and the match is the next segment that isn't "to" or "with". For example, [probability, A,
    /// to, B] gives (A, B). If neither keyword yields a pair, both strings are empty.
    /// </summary>
    private static (string Test, string Match) ExtractPair(string[] segs)
    {
        foreach (var keyword in new[] { "matchSharedDna", "probability" })
        {
            var i = Array.FindIndex(segs, s => s.Equals(keyword, StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i + 1 >= segs.Length) continue;
            var test = segs[i + 1]; // "with" / "to" stand between the pair
            for (var j = i + 2; j < segs.Length; j++)
            {
                if (segs[j].Equals("to", StringComparison.OrdinalIgnoreCase)
                    || segs[j].Equals("with", StringComparison.OrdinalIgnoreCase)) continue;
                return (test.ToUpperInvariant(), segs[j].ToUpperInvariant());
            }
        }
        return (string.Empty, string.Empty);
    }

    // ---------- kinship label building ----------

    private static string Ordinal(int n) => n switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => $"{n}th" };

    /// <summary>Prefix joiner: an empty tier contributes nothing.</summary>
    private static string Join(string prefix, string leaf)
        => !string.IsNullOrEmpty(prefix) ? prefix + "-" + leaf : leaf;

    /// <summary>
    /// Parses Ancestry's kinship codes into English.
    ///
    /// <para>Path letters: P=parent, M=mother, F=father, C=child, D=daughter,
    /// S=son, B=brother, Z=sister, G=sibling. Any letter outside the set returns
    /// the code unchanged.</para>
    /// </summary>
    internal static string ParseKinshipCode(string code)
    {
        // Tier 0 or less adds nothing, 1 gives "grand", 2 "great-grand", and 3 "2nd great-grand".
        // Any tier n of 3 or more gives the ordinal of n−1 before " great-grand".
        static string GreatPrefix(int tier) => tier switch
        {
            <= 0 => string.Empty,
            1 => "grand",
            2 => "great-grand",
            _ => Ordinal(tier - 1) + " great-grand"
        };

        if (string.IsNullOrEmpty(code)) return code;

        // The code is reduced to generations up, generations down and the sex of the last sexed
        // letter. In "MS", the S overrides the M, so the result is "brother".
        var ascent = 0;     // P, M, F
        var descent = 0;    // C, D, S
        bool? sex = null;   // true = female

        foreach (var c in code)
        {
            switch (c)
            {
                case 'P': ascent++; break;
                case 'M': ascent++; sex = true; break;
                case 'F': ascent++; sex = false; break;
                case 'C': descent++; break;
                case 'D': descent++; sex = true; break;
                case 'S': descent++; sex = false; break;
                // Siblings count one step up and one step down.
                case 'B': ascent++; descent++; sex = false; break;
                case 'Z': ascent++; descent++; sex = true; break;
                case 'G': ascent++; descent++; break;
                // One letter outside the set returns the whole code unchanged, with no partial
                // translation.
                default: return code;
            }
        }

        if (ascent == 0 && descent == 0) return code;

        // Blood descent: children, grandchildren, great-grandchildren.
        if (ascent == 0)
        {
            if (descent == 1) return sex == true ? "daughter" : sex == false ? "son" : "child";

            // Descent only: "CCCD" has descent 4, so GreatPrefix(3) gives "2nd great-grand", and
            // the result is "2nd great-granddaughter".
            var leaf = sex == true ? "daughter" : sex == false ? "son" : "child";
            return GreatPrefix(descent - 1) + leaf;
        }

        // Ascent: parents, grandparents, great-grandparents.
        if (descent == 0)
        {
            if (ascent == 1) return sex == true ? "mother" : sex == false ? "father" : "parent";

            // Ascent only: "PPM" has ascent 3, so GreatPrefix(2) gives "great-grandmother".
            var leaf = sex == true ? "mother" : sex == false ? "father" : "parent";
            return GreatPrefix(ascent - 1) + leaf;
        }

        // First-level collateral.
        if (ascent == 1 && descent == 1)
            return sex == true ? "sister" : sex == false ? "brother" : "sibling";
        // One step down from two or more up is an aunt or uncle line. "PB" has ascent 2, so there
        // is no prefix and the result is "uncle"; "PPB" gives "grand-uncle" through Join's hyphen.
        if (descent == 1)
            return Join(GreatPrefix(ascent - 2), sex == true ? "aunt" : sex == false ? "uncle" : "aunt/uncle");
        // One step up with two or more down is a niece or nephew line. "GD" gives "niece", and
        // "GCS" gives "grand-nephew".
        if (ascent == 1)
            return Join(GreatPrefix(descent - 2), sex == true ? "niece" : sex == false ? "nephew" : "niece/nephew");

        // Cousins: removal is the generation gap.
        var cousin = Ordinal(Math.Min(ascent, descent) - 1) + " cousin";
        // The smaller count minus one is the cousin degree, and the gap is the removal. "PPGS" has
        // ascent 3 and descent 2, giving "1st cousin 1x removed"; "PPGCS" has 3 and 3, giving "2nd
        // cousin".
        var removed = Math.Abs(ascent - descent);
        return removed == 0 ? cousin : $"{cousin} {removed}x removed";
    }
}
