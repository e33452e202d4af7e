/*
 * Turns captured JSON responses from MyHeritage DNA and tree pages into database record objects.
 * Parse picks one private parser by URL substring, and each parser returns a ParsedCapture holding
 * a kind string, the items and a context dictionary, or null when nothing usable was found. Two
 * fields carry state between calls. lastSeenMatchGuid is set from page URLs and segment captures,
 * and the segment and ICW parsers fall back to it. notesByMatch is filled by match-features
 * captures and read by later match-list captures, so notes reach MH_Match only when the features
 * capture arrives first. Match GUIDs are 86 characters long and hold two 38-character kit GUIDs at
 * offsets 9 and 48.
 */
namespace CyraRix.MyHeritage;

using DatabaseCore;
using Newtonsoft.Json.Linq;
using System.Net;

/// <summary>
/// Parses responses captured from MyHeritage's DNA pages into database records:
/// match lists, match notes, shared segments, shared matches (ICW), DNA kits,
/// triangulated segments and pedigree trees.
/// </summary>
public sealed class MyHeritageParser : IVendorParser
{
    /// <summary>
    /// 86 is "dnamatch-" (9 characters), a 38-character kit GUID, one separator character and a
    /// second 38-character kit GUID. Every slice at offsets 9 and 48 depends on this length.
    /// </summary>
    private const int FullGuidLength = 86;
    private const string TriangulationKind = "Triangulation";

    /// <summary>Match GUID last seen in a match page URL or a segments capture.</summary>
    private string lastSeenMatchGuid = string.Empty;

    /// <summary>
    /// Match notes keyed by match GUID, filled from the match-features
    /// response and stamped onto each <see cref="MH_Match"/> as it is built.
    /// </summary>
    private readonly Dictionary<string, string> notesByMatch = new();

    public string Vendor => "MyHeritage";

    /// <summary>
    /// Accepts the listed paths only on myheritage.com. The triangulation endpoint is accepted on
    /// any myheritage TLD, and its name is tested against the path alone, ignoring case.
    /// </summary>
    public bool CanHandle(string url) =>
        (VendorHost.Is(url, "myheritage.com") && (
            url.Contains("/fetch_dna_matches_for_") ||
            url.Contains("/fetch_dna_matches") ||
            url.Contains("/dna_single_match_get_matches_list/") ||
            url.Contains("/dna_single_match_get_shared_segments/") ||
            url.Contains("/dna_single_match_get_shared_matches/") ||
            url.Contains("/manage_dna_get_manageable_kits/") ||
            url.Contains("/get_profile_kit_metadata/") ||
            url.Contains("/pedigree-tree-"))) ||
        (VendorHost.IsAnyTld(url, "myheritage") &&
         VendorHost.PathOf(url).Contains("dna-intersected-segments-data-request.php", StringComparison.OrdinalIgnoreCase));

    public ParsedCapture? Parse(CapturedResponse response)
    {
        // Leading whitespace is trimmed so the first-character test sees the real start of the
        // JSON. Anything not starting with an object or array brace is ignored.
        var body = response.Body.TrimStart();
        // JSON responses only.
        if (body.Length == 0 || (body[0] is not ('{' or '[')))
        {
            return null;
        }

        // The page URL's GUID is recorded before dispatch, so every parser's fallback already sees
        // the page currently being viewed.
        var pageMatchGuid = ExtractMatchGuid(response.PageUrl);
        if (pageMatchGuid is not null)
        {
            lastSeenMatchGuid = pageMatchGuid;
        }

        var url = response.Url;
        // This test must come before the match-list test, because a features URL also contains
        // "/fetch_dna_matches" and would otherwise be parsed as a match list.
        if (url.Contains("/fetch_dna_matches_features_for_"))
        {
            return ParseMatchFeatures(body);
        }
        if (url.Contains("/fetch_dna_matches_for_") ||
            url.Contains("/fetch_dna_matches") ||
            url.Contains("/dna_single_match_get_matches_list/"))
        {
            return ParseMatchList(body);
        }
        if (url.Contains("/dna_single_match_get_shared_segments/"))
        {
            return ParseSegments(body, response.PageUrl);
        }
        if (url.Contains("/dna_single_match_get_shared_matches/"))
        {
            return ParseIcw(body, response.PageUrl);
        }
        if (url.Contains("/manage_dna_get_manageable_kits/") ||
            url.Contains("/get_profile_kit_metadata/"))
        {
            return ParseKits(body);
        }
        if (url.Contains("dna-intersected-segments-data-request.php"))
        {
            return ParseTriangulation(url, body);
        }
        if (url.Contains("/pedigree-tree-"))
        {
            return ParseTree(url, body);
        }
        return null;
    }

    private ParsedCapture? ParseTree(string url, string body)
    {
        var root = JObject.Parse(body);
        // The status field must equal "success", ignoring case. Any other value, or a missing one,
        // yields null.
        if (!string.Equals(root["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase)) { return null; }
        var data = root["data"];
        var persons = data?["persons"];
        if (data is null || persons is null) { return null; }
        
        var rootPersonId = data["rootPersonId"]?.ToString() ?? string.Empty;
        // The tree ID is rootPersonId up to its last hyphen, so an ID shaped like "A-B-C" gives
        // "A-B". An ID with no hyphen gives an empty tree ID.
        var treeId = rootPersonId.Contains('-') ? rootPersonId.Substring(0, rootPersonId.LastIndexOf('-')) : string.Empty;
        // The query string is dropped so the same tree always gets the same URL.
        var treeUrl = url.Split('?')[0];
        var today = DateTime.Now.ToString("yyyy-MM-dd");

        // The DGTree comes first in the item list. Its name is the HTML-decoded name of the person
        // whose id equals rootPersonId, or empty when no person matches.
        List<object> items = new() {
            new DGTree { name = WebUtility.HtmlDecode(persons.FirstOrDefault(p => p["id"]?.ToString() == rootPersonId)?["name"]?.ToString() ?? string.Empty), treeid = treeId, treeurl = treeUrl, basePersonId = rootPersonId, source = "MyHeritage", CreateDate = DateTime.Now, UpdateDate = DateTime.Now, matchID = string.Empty }
        };

        foreach (var p in persons)
        {
            // Individuals carry treeid 0. The tree ID and root person travel in the context
            // instead.
            var ind = new DGIndividual {
                source = "MyHeritage",
                treeid = 0,
                matchid = p["memberId"]?.ToString() ?? string.Empty,
                personId = p["id"]?.ToString() ?? string.Empty,
                surname = WebUtility.HtmlDecode(p["lastName"]?.ToString() ?? string.Empty),
                given = WebUtility.HtmlDecode(p["firstName"]?.ToString() ?? string.Empty),
                birthdate = p["birthDate"]?.ToString() ?? string.Empty,
                deathdate = p["deathDate"]?.ToString() ?? string.Empty,
                birthplace = string.Empty,
                deathplace = string.Empty,
                fatherId = p["fatherId"]?.ToString() ?? string.Empty,
                motherId = p["motherId"]?.ToString() ?? string.Empty,
                created_date = today
            };
            var gender = p["gender"]?.ToString() ?? "U";
            // Any gender value other than "M" or "F", including a missing one, becomes "U".
            ind.sex = gender == "M" ? "M" : gender == "F" ? "F" : "U";
            // A positive birthYear sets birthdt1 to 1 January of that year. A year DateTime
            // rejects (above 9999) is swallowed and leaves birthdt1 unset.
            if (int.TryParse(p["birthYear"]?.ToString(), out var by) && by > 0) { try { ind.birthdt1 = new DateTime(by, 1, 1); } catch { } }
            items.Add(ind);
        }

        var context = new Dictionary<string, string> { ["treeId"] = treeId, ["rootPersonId"] = rootPersonId };
        return new ParsedCapture(Vendor, "Tree", items, context);
    }

    private ParsedCapture? ParseMatchList(string body)
    {
        // Finds a dna_matches object at any depth, so the same code reads both match-list
        // endpoints.
        var dnaMatches = (JToken)JObject.Parse(body)
            .SelectToken("$..dna_matches");
        var matches = dnaMatches?["data"];
        if (matches is null)
        {
            return null;
        }

        var items = new List<object>();
        var context = new Dictionary<string, string>();
        foreach (var m in matches)
        {
            var match = new MH_Match
            {
                totalCM = (decimal?)m["total_shared_segments_length_in_cm"] ?? 0,
                guid = (string?)m["id"] ?? string.Empty,
                match_detail_url = (string?)m["link"] ?? string.Empty
            };
            // Rows without a full 86-character GUID are skipped, because the kit slices below
            // would fail on them.
            if (string.IsNullOrEmpty(match.guid) || match.guid.Length < FullGuidLength)
            {
                continue;
            }

            // testid and matchid are the two kit GUIDs embedded in the match GUID.
            match.testid = match.guid.Substring(9, 38);
            match.matchid = match.guid.Substring(48, 38);
            context.TryAdd("testid", match.testid);
            // TryAdd keeps the first match's values. kitGuid drops the two-character "D-" prefix
            // of testid, so "D-xyz" becomes "dnakit-xyz".
            context.TryAdd("kitGuid", "dnakit-" + match.testid[2..]);

            // Check turns JSON nulls into null. The name therefore comes from member, else
            // associated individual, else submitter, and only member supplies country here.
            var member = JsonUtils.Check(m["other_dna_kit"]?["member"]);
            var person = JsonUtils.Check(m["other_dna_kit"]?["associated_individual"]);
            var submitter = JsonUtils.Check(m["other_dna_kit"]?["submitter"]);
            if (member is not null)
            {
                match.name = (string?)member["name"] ?? string.Empty;
                match.first_name = (string?)member["first_name"] ?? string.Empty;
                match.gender = (string?)member["gender"] ?? string.Empty;
                match.country = (string?)member["country"] ?? string.Empty;
                match.age = (string?)member["age_group_in_years"] ?? (string?)member["age_group"] ?? string.Empty;
            }
            else if (person is not null)
            {
                match.name = (string?)person["name"] ?? string.Empty;
                match.first_name = (string?)person["first_name"] ?? string.Empty;
                match.gender = (string?)person["gender"] ?? string.Empty;
                match.age = (string?)person["age_group_in_years"] ?? (string?)person["age_group"] ?? string.Empty;
            }
            else if (submitter is not null)
            {
                match.name = (string?)submitter["name"] ?? string.Empty;
                match.first_name = (string?)submitter["first_name"] ?? string.Empty;
                match.gender = (string?)submitter["gender"] ?? string.Empty;
            }

            // Matches that end up with no name are dropped without a record.
            if (string.IsNullOrEmpty(match.name))
            {
                continue;
            }

            // last_name is derived by stripping first_name out of name, once.
            if (match.name.StartsWith("<private>"))
            {
                // For private names the marker itself becomes first_name, so the removal below
                // strips "<private>" from the name.
                match.first_name = "<private>";
            }
            // Only the first occurrence of first_name is removed. For example, name "Ann Lee" with
            // first_name "Ann" gives last_name "Lee". If first_name is absent from name, the whole
            // name is used, and an empty first_name gives an empty last_name.
            var firstAt = match.name.IndexOf(match.first_name, StringComparison.Ordinal);
            match.last_name = string.IsNullOrEmpty(match.first_name)
                ? string.Empty
                : (firstAt < 0 ? match.name : match.name.Remove(firstAt, match.first_name.Length)).Trim();
            // A leading quoted part is skipped. For example, "\"Bo\" Lee" finds the closing quote
            // at index 2 of the tail, giving index 4 and last_name "Lee". With no closing quote,
            // index is 1; with the quote at the end, index equals the length. Either way last_name
            // is left unchanged.
            if (!string.IsNullOrEmpty(match.last_name) && match.last_name.StartsWith('"'))
            {
                var index = match.last_name[1..].IndexOf('"') + 2;
                if (index > 1 && index < match.last_name.Length)
                {
                    match.last_name = match.last_name[index..].Trim();
                }
            }

            // Birth place comes only from the associated individual, never from member or
            // submitter.
            match.birth_place = person is not null ? (string?)person["birth_place"] ?? string.Empty : string.Empty;
            if (person is not null)
            {
                match.person_url = (string?)person["link_in_pedigree_tree"] ?? string.Empty;
                match.tree_size = (int?)person["tree"]?["individual_count"] ?? 0;
                match.tree_url = (string?)person["tree"]?["link"] ?? string.Empty;
                // A match counts as having a tree when the tree has any individuals or a tree link
                // is present.
                match.has_tree = match.tree_size > 0 || !string.IsNullOrEmpty(match.tree_url);
                match.creatorid = (string?)person["tree"]?["site"]?["creator"]?["id"] ?? string.Empty;
                match.manager = (string?)person["tree"]?["site"]?["creator"]?["name"] ?? string.Empty;
                match.contact_manager = (string?)person["tree"]?["site"]?["creator"]?["id"] ?? string.Empty;
                // The tree creator's country is used only when member gave no country.
                if (string.IsNullOrEmpty(match.country))
                {
                    match.country = (string?)person["tree"]?["site"]?["creator"]?["country"] ?? string.Empty;
                }
            }
            else
            {
                match.has_tree = false;
            }

            // The exact relationship wins. Otherwise the first refined relationship's degree is
            // used, and otherwise the value is empty.
            match.estimated_relationship = (string?)m["exact_dna_relationship"] ??
                                           (string?)JsonUtils.Check(m["refined_dna_relationships"])?[0]?["relationship_degree"] ??
                                           string.Empty;
            match.percent_shared = (decimal?)m["percentage_of_shared_segments"] ?? 0;
            match.num_segments = (int?)m["total_shared_segments"] ?? 0;
            match.largestCM = (decimal?)m["largest_shared_segment_length_in_cm"] ?? 0;
            match.smart_matches = 0;
            // Surnames from common_ancestors.data are comma-joined. A null or missing list gives
            // an empty string.
            match.shared_surnames = string.Join(",",
                JsonUtils.Check(m["common_ancestors"])?["data"]?.Select(s => s["surname"]!.ToString()) ?? Enumerable.Empty<string>());
            match.surnames = string.Empty;
            // Notes come only from an earlier features capture for this GUID. Without one they
            // stay empty.
            match.notes = notesByMatch.GetValueOrDefault(match.guid, string.Empty);

            items.Add(match);
        }

        // The server's total count is kept as totalAvailable and is separate from the number of
        // items parsed on this page.
        var matchCount = (int?)dnaMatches?["count"];
        if (matchCount.HasValue) context["totalAvailable"] = matchCount.Value.ToString();

        // Returns null when no row survived the filters, even if the context was partly filled.
        return items.Count > 0 ? new ParsedCapture(Vendor, "MatchList", items, context) : null;
    }

    private ParsedCapture? ParseMatchFeatures(string body)
    {
        // The data node must be a JSON array. Any other shape yields null.
        if (JObject.Parse(body).SelectToken("$..dna_matches")?["data"] is not JArray matches)
        {
            return null;
        }

        var items = new List<object>();
        foreach (var match in matches)
        {
            var guid = (string?)match["id"] ?? string.Empty;
            if (guid.Length < FullGuidLength)
            {
                continue;
            }

            // Matches without a match_notes object are skipped. A notes object with no texts still
            // produces an empty line, which replaces any earlier cached note.
            var notes = JsonUtils.Check(match["match_notes"]);
            if (notes is null)
            {
                continue;
            }

            // Each note text is URL-unescaped and trimmed, blanks are dropped, and the rest are
            // joined with newlines.
            var statements = (notes["data"] as JArray ?? new JArray()).Select(
                note => Uri.UnescapeDataString((string?)note["text"] ?? string.Empty).Trim()).Where(
                text => text.Length > 0);
            var line = string.Join("\n", statements);

            notesByMatch[guid] = line;
            // The line is cached for later match lists and also emitted as an update item for this
            // capture.
            items.Add(new MhMatchNoteUpdate(guid, line));
        }

        return items.Count > 0 ? new ParsedCapture(Vendor, "MatchNotes", items, ParsedCapture.EmptyContext) : null;
    }

    private ParsedCapture? ParseSegments(string body, string pageUrl)
    {
        var root = (JToken)JObject.Parse(body);
        // The GUID is taken from the response's dna_match.id, then from the page URL, then from
        // the last GUID seen.
        var matchGuid = (root.SelectToken("$..dna_match.id"))?.ToString() ?? ExtractMatchGuid(pageUrl) ?? lastSeenMatchGuid;

        var items = new List<object>();
        // Every dna_shared_segments.data found at any depth contributes its segments to the same
        // item list.
        foreach (var dataArray in root.SelectTokens("$..dna_shared_segments.data"))
        {
            if (dataArray is not IEnumerable<JToken> segments)
            {
                continue;
            }
            foreach (var s in segments)
            {
                var chromo = new MH_Chromo
                {
                    guid = matchGuid,
                    chromosome = (int?)s["chromosome_id"] ?? 0,
                    cm = (decimal?)s["length_in_centimorgans"] ?? 0,
                    start = (int?)s["start_position"] ?? 0,
                    end = (int?)s["end_position"] ?? 0,
                    snps = (int?)s["snp_count"] ?? 0,
                    startrs = (string?)s["start_rsid"] ?? string.Empty,
                    endrs = (string?)s["end_rsid"] ?? string.Empty
                };
                // Kit GUIDs are sliced only from a full-length match GUID. Otherwise guid1 and
                // guid2 keep their defaults.
                if (matchGuid.Length >= FullGuidLength)
                {
                    chromo.guid1 = matchGuid.Substring(9, 38);
                    chromo.guid2 = matchGuid.Substring(48, 38);
                }
                items.Add(chromo);
            }
        }

        if (items.Count == 0)
        {
            return null;
        }

        // Remember the match so later captures without a GUID can still pick it up.
        var context = new Dictionary<string, string>();
        // lastSeenMatchGuid changes only when at least one segment was parsed and a GUID was
        // known.
        if (!string.IsNullOrEmpty(matchGuid))
        {
            lastSeenMatchGuid = matchGuid;
            context["matchGuid"] = matchGuid;
        }

        return new ParsedCapture(Vendor, "Segments", items, context);
    }

    private ParsedCapture? ParseIcw(string body, string pageUrl)
    {
        if (JObject.Parse(body).SelectToken("$..dna_shared_matches")?["data"] is not { } list)
        {
            return null;
        }

        var items = new List<object>();
        foreach (var row in list)
        {
            // The shared match must carry a full 86-character GUID, or its row is skipped.
            var otherGuid = (string?)row["other_dna_match"]?["id"];
            if (string.IsNullOrEmpty(otherGuid) || otherGuid.Length < FullGuidLength)
            {
                continue;
            }

            // id1 is the kit at offset 48 and id2 the kit at offset 9. triSegments is the
            // cluster's intersected-segment count, or 0 when the cluster is null or missing.
            var icw = new MH_ICW
            {
                id1 = otherGuid.Substring(48, 38),
                id2 = otherGuid.Substring(9, 38),
                percent_shared = (decimal?)row["other_dna_match"]?["percentage_of_shared_segments"] ?? 0,
                num_segments = 0,
                totalCM = (decimal?)row["other_dna_match"]?["total_shared_segments_length_in_cm"] ?? 0,
                triSegments = (int?)JsonUtils.Check(row["dna_matches_cluster"])?["dna_intersected_segments"]?["count"] ?? 0
            };
            items.Add(icw);
            // A mirror row with the two IDs swapped is added, so each pair is stored in both
            // directions with the same figures. num_segments is 0 in both rows.
            items.Add(new MH_ICW
            {
                id1 = icw.id2,
                id2 = icw.id1,
                totalCM = icw.totalCM,
                percent_shared = icw.percent_shared,
                num_segments = icw.num_segments,
                triSegments = icw.triSegments
            });
        }

        if (items.Count == 0)
        {
            return null;
        }
        // The ICW response carries no match GUID — it's the page being
        // viewed, so pull it from the page URL (or fall back to the last
        // GUID seen in this session).
        var context = new Dictionary<string, string>();
        var icwMatchGuid = ExtractMatchGuid(pageUrl) ?? lastSeenMatchGuid;
        if (!string.IsNullOrEmpty(icwMatchGuid))
        {
            context["matchGuid"] = icwMatchGuid;
        }

        return new ParsedCapture(Vendor, "ICW", items, context);
    }

    private ParsedCapture? ParseKits(string body)
    {
        var root = JObject.Parse(body);
        // Three token paths are tried in order, and the first one found supplies the kit list.
        var kitList = root.SelectToken("$.data.user.dna_kits.data") ??
                      root.SelectToken("$..dna_kits.data") ??
                      root.SelectToken("$..dna_kits")?.SelectToken("data");
        if (kitList is null) return null;

        var items = new List<object>();
        var seenNames = new List<string>();
        foreach (var kit in kitList)
        {
            var status = (int?)kit["status"] ?? 0;
            var rawName = (string?)kit["name"] ?? string.Empty;
            // Kits named "Not activated" and kits with status 6 are left out.
            if (rawName == "Not activated" || status == 6) continue;

            var guid = (string?)kit["id"] ?? string.Empty;
            // The display name prefers the associated individual, then the member, then the kit's
            // own name. An empty result also falls back to the kit's name.
            var name = (string?)kit.SelectToken("associated_individual.name") ??
                       (string?)kit.SelectToken("member.name") ?? rawName;
            if (string.IsNullOrEmpty(name)) name = rawName;
            // A repeated display name gets the kit name appended. For example, two kits for "Ann
            // Lee" named "Kit A" and "Kit B" give "Ann Lee" and "Ann Lee (Kit B)".
            if (seenNames.Contains(name)) name = $"{name} ({rawName})";
            seenNames.Add(name);

            items.Add(new DNA_Kits { company = "MyHeritage", guid = guid, name = name });
        }

        return items.Count > 0 ? new ParsedCapture(Vendor, "Kits", items, ParsedCapture.EmptyContext) : null;
    }

    private ParsedCapture? ParseTriangulation(string url, string body)
    {
        var root = JObject.Parse(body);
        // Accepts either camel-case or snake-case key. The token must be a container, or null is
        // returned.
        var segmentArray = (root.SelectToken("$..intersectedSegments") ?? root.SelectToken("$..intersected_segments")) as JContainer;
        if (segmentArray is null) return null;

        // kitid is the first GUID of kits_external_guid_list, normalized. It is empty when the
        // parameter is absent.
        var kitid = NormalizeExternalGuid(
            SplitGuidList(GetQueryParam(url, "kits_external_guid_list")).FirstOrDefault());
        var others = SplitGuidList(GetQueryParam(url, "other_kits_external_guid_list"));
        // At least two other kits are required, and only the first two are used as the pair.
        if (others.Length < 2) return null;

        var guid1 = NormalizeExternalGuid(others[0]);
        var guid2 = NormalizeExternalGuid(others[1]);

        var items = new List<object>();
        // Walks every nested object. Only objects with a chromosome_id field are read as segments.
        foreach (var entity in segmentArray.DescendantsAndSelf().OfType<JObject>())
        {
            if (entity["chromosome_id"] is null) continue;
            var chromosome = (int?)entity["chromosome_id"] ?? 0;
            var centimorgans = (decimal?)entity["length_in_centimorgans"] ?? 0;
            var start = (int?)entity["start_position"] ?? 0;
            var end = (int?)entity["end_position"] ?? 0;
            var snps = (int?)entity["snp_count"] ?? 0;
            var startRs = (string?)entity["start_rsid"] ?? string.Empty;
            var endRs = (string?)entity["end_rsid"] ?? string.Empty;

            // Each shared segment is reported for both kit orders, matching
            // how the ICW parser files the same pair under both GUIDs.
            items.Add(new MH_Triangulate { kitid = kitid, guid1 = guid1, guid2 = guid2, chromosome = chromosome, cm = centimorgans, start = start, end = end, snps = snps, startrs = startRs, endrs = endRs });
            items.Add(new MH_Triangulate { kitid = kitid, guid1 = guid2, guid2 = guid1, chromosome = chromosome, cm = centimorgans, start = start, end = end, snps = snps, startrs = startRs, endrs = endRs });
        }

        if (items.Count == 0) return null;
        // guid1 and guid2 are always written to the context. kitid is written only when known.
        var context = new Dictionary<string, string> { ["guid1"] = guid1, ["guid2"] = guid2 };
        if (!string.IsNullOrEmpty(kitid)) context["kitid"] = kitid;
        return new ParsedCapture(Vendor, TriangulationKind, items, context);
    }

    /// <summary>
    /// Returns the unescaped value of the first parameter whose name matches, ignoring case. It
    /// returns null when there is no '?' or no match, and parts without '=' or with an empty name
    /// are skipped.
    /// </summary>
    private static string? GetQueryParam(string url, string name)
    {
        var q = url.IndexOf('?');
        if (q < 0) return null;
        var query = url[(q + 1)..].Split('&');
        foreach (var part in query)
        {
            var e = part.IndexOf('=');
            if (e > 0 && string.Equals(part[..e], name, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(part[(e + 1)..]);
            }
        }
        return null;
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones. A null list gives an empty array.
    /// </summary>
    private static string[] SplitGuidList(string? list) =>
        list?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();

    /// <summary>
    /// Brings kit GUIDs to the "D-" form. "D-abc" is kept, "dnakit-abc" becomes "D-abc" and a bare
    /// "abc" becomes "D-abc". Null or empty gives an empty string.
    /// </summary>
    private static string NormalizeExternalGuid(string? guid) =>
        string.IsNullOrEmpty(guid)
            ? string.Empty
            : guid.StartsWith("D-", StringComparison.OrdinalIgnoreCase)
                ? guid
                : guid.StartsWith("dnakit-", StringComparison.OrdinalIgnoreCase)
                    ? $"D-{guid[7..]}"
                    : $"D-{guid}";

    /// <summary>
    /// Pull the 86-character <c>dnamatch-D-...-D-...</c> match GUID out of a
    /// MyHeritage match page URL, or null if the URL isn't one. The GUID is
    /// sliced out of the URL rather than read from a query parameter.
    /// </summary>
    internal static string? ExtractMatchGuid(string? url)
    {
        if (url is null || !VendorHost.IsAnyTld(url, "myheritage"))
        {
            return null;
        }
        var dnaMatch = url.IndexOf("dnamatch-", StringComparison.OrdinalIgnoreCase);
        // "dnamatch-" is found ignoring case. At least 86 characters must follow its start, and
        // the slice keeps the URL's own casing.
        if (dnaMatch < 0 || url.Length < dnaMatch + FullGuidLength)
        {
            return null;
        }
        var guid = url.Substring(dnaMatch, FullGuidLength);
        // Both embedded kit GUIDs must start with "D-" (case-sensitive), or the slice is rejected.
        return guid.Substring(9, 2) == "D-" && guid.Substring(48, 2) == "D-" ? guid : null;
    }
}

/// <summary>
/// The match, features and ICW parsers use this extension so that optional fields set to JSON null
/// fall through the same way as absent ones.
/// </summary>
internal static class JsonUtils
{
    /// <summary>Treats a JSON null token the same as a missing one.</summary>
    public static JToken? Check(this JToken? token) =>
        token is null || token.Type == JTokenType.Null ? null : token;
}
