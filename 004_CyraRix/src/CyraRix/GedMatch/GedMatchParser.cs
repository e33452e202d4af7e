/*
 * Turns captured GEDmatch responses into kit, match, segment, in-common-with and cluster records.
 * Parse picks the base kit from the kit_num query parameter and keeps it in the selfKit field, so
 * later responses without that parameter reuse the last one seen. It then routes by endpoint. The
 * match list, segment and triangulation endpoints are parsed as JSON. The cluster page is scanned
 * for JavaScript array literals, which are cut out by bracket balancing and then parsed as JSON.
 * The parse methods all return null when nothing usable is found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using DatabaseCore;
using Newtonsoft.Json.Linq;

namespace CyraRix.GedMatch
{
    /// <summary>Parses GEDmatch API captures into Kit/Match/ICW records.</summary>
    public sealed class GedMatchParser : IVendorParser
    {
        public string Vendor => "GEDmatch";

        private string selfKit = string.Empty;  // the base kit (kit_num query param)

        /// <summary>
        /// Accepts only gedmatch.com URLs that name one of the four endpoints that Parse can route.
        /// </summary>
        public bool CanHandle(string url)
        {
            return VendorHost.Is(url, "gedmatch.com") &&
                (url.Contains("OneToManyAPI.php") || url.Contains("segment_search_results.php") ||
                 url.Contains("triangulate_results.php") || url.Contains("ClusterDisplay.php"));
        }

        public ParsedCapture Parse(CapturedResponse response)
        {
            // Uses the response URL first and falls back to the page URL. If neither has kit_num,
            // selfKit keeps its earlier value, which may still be empty.
            if (!string.IsNullOrEmpty(QueryParam(response.Url, "kit_num")))
            {
                selfKit = QueryParam(response.Url, "kit_num")!;
            }
            else if (VendorHost.Is(response.PageUrl, "gedmatch.com"))
            {
                var self = QueryParam(response.PageUrl, "kit_num");
                if (!string.IsNullOrEmpty(self)) selfKit = self!;
            }

            var url = response.Url;
            // The cluster page is checked before the JSON test below because it is markup with
            // embedded script, not a JSON body.
            if (url.Contains("ClusterDisplay.php")) return ParseClusters(response.Body);

            var body = response.Body.TrimStart();
            // Any body that does not start with an object or array after leading whitespace is
            // ignored rather than passed to the JSON parser.
            if (body.Length == 0 || (body[0] != '{' && body[0] != '[')) return null!;

            if (url.Contains("OneToManyAPI.php")) return ParseMatches(body);
            if (url.Contains("segment_search_results.php")) return ParseSegments(body);
            if (url.Contains("triangulate_results.php")) return ParseIcw(body);
            return null!;
        }

        /// <summary>
        /// Reads the "Data" array of a one-to-many result. Each row with a kit_num yields a GM_Kit
        /// for the match and a GM_Match from selfKit to that kit. Rows without kit_num are skipped.
        /// </summary>
        private ParsedCapture ParseMatches(string body)
        {
            var root = JObject.Parse(body);
            if (root["Data"] is not JArray data) return null!;
            var records = new List<object>();

            // The base kit records need selfKit as their key, so they are emitted only once a kit
            // number is known.
            if (selfKit.Length > 0)
            {
                var baseName = (string)root["Base Kit Name"];
                records.Add(new GM_Kit { kit_num = selfKit, name = baseName ?? selfKit, email = (string)root["Base Kit Email"] ?? string.Empty });
                var kit = new DNA_Kits
                {
                    company = "Gedmatch",
                    guid = selfKit,
                    name = string.IsNullOrWhiteSpace(baseName) ? selfKit : baseName!,
                    created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                };
                // When the base name is blank, the kit's name falls back to its kit number, and
                // the record is wrapped in KitWithFallbackName instead of being added bare.
                records.Add(string.IsNullOrWhiteSpace(baseName) ? new KitWithFallbackName(kit) : kit);
            }

            foreach (JToken row in data)
            {
                var kitb = (string?)row["kit_num"] ?? string.Empty;
                if (kitb.Length == 0) continue;
                records.Add(new GM_Kit
                {
                    kit_num = kitb,
                    name = (string?)row["name"] ?? string.Empty,
                    email = (string?)row["email"] ?? string.Empty,
                    sex = (string?)row["sex"] ?? string.Empty,
                    mtHaplo = (string?)row["MT_haplo"] ?? string.Empty,
                    YHaplo = (string?)row["Y_haplo"] ?? string.Empty,
                    Source = (string?)row["source"] ?? string.Empty,
                    WTId = ParseInt(row["WikiTreeID"]),
                    WTNameID = (string?)row["WikiTreeNameID"] ?? string.Empty,
                    k2 = ParseInt(row["k2"]),
                });
                records.Add(new GM_Match
                {
                    kita = selfKit,
                    kitb = kitb,
                    shared = ParseDecimal(row["shared_cm"]),
                    largest = ParseDecimal(row["largest"]),
                    x_largest = ParseDecimal(row["x_largest"]),
                    x_shared = ParseDecimal(row["x_shared_cm"]),
                    gen = ParseDecimal(row["gen"]),
                });
            }

            // The count can be zero only when selfKit is empty and no row had a kit_num.
            if (records.Count == 0) return null!;
            var context = new Dictionary<string, string>();
            if (selfKit.Length > 0) context["kita"] = selfKit;
            return new ParsedCapture(Vendor, "MatchList", records, context);
        }

        /// <summary>
        /// Reads the "data" array of a segment search. Each row with kit2 yields a GM_Kit and two
        /// GM_Segment rows with identical positions, cM and SNP count.
        /// </summary>
        private ParsedCapture ParseSegments(string body)
        {
            var root = JObject.Parse(body);
            // A missing errorNum casts to null and passes. Only a present, nonzero value rejects
            // the capture.
            if ((int?)root["errorNum"] is int errorNum && errorNum != 0) return null!;
            if (root["data"] is not JArray data) return null!;
            // The segment date is day-only, unlike the kit timestamp, which includes the time.
            var now = DateTime.Now.ToString("yyyy-MM-dd");
            var records = new List<object>();

            foreach (JToken row in data)
            {
                var kit2 = (string?)row["kit2"] ?? string.Empty;
                if (kit2.Length == 0) continue;
                var chromosome = ParseInt(row["chr"]);
                var p1 = ParseInt(row["startPos"]);
                var p2 = ParseInt(row["endPos"]);
                var cm = ParseDecimal(row["cm"]);
                var snps = ParseInt(row["snps"]);
                records.Add(new GM_Kit
                {
                    kit_num = kit2,
                    name = (string?)row["name2"] ?? string.Empty,
                    email = (string?)row["email2"] ?? string.Empty,
                    sex = (string?)row["sex2"] ?? string.Empty,
                });
                // The response is symmetric — a row implies its mirror — so write both rows.
                records.Add(new GM_Segment { kita = selfKit, kitb = kit2, chromosome = chromosome, p1 = p1, p2 = p2, cm = cm, snps = snps, created_date = now });
                records.Add(new GM_Segment { kita = kit2, kitb = selfKit, chromosome = chromosome, p1 = p1, p2 = p2, cm = cm, snps = snps, created_date = now });
            }

            return records.Count > 0
                ? new ParsedCapture(Vendor, "Segments", records, selfKit.Length > 0 ? new Dictionary<string, string> { ["kita"] = selfKit } : ParsedCapture.EmptyContext) : null!;
        }

        /// <summary>
        /// Reads "matchData" pairs from a triangulation result into GM_ICW rows keyed by each
        /// side's ref_num. Pairs missing either ref_num are skipped.
        /// </summary>
        private ParsedCapture ParseIcw(string body)
        {
            var root = JObject.Parse(body);
            if (root["matchData"] is not JArray pairs) return null!;
            var records = new List<object>();
            foreach (JToken pair in pairs)
            {
                var kit1 = (string?)pair["kit1"]?["ref_num"] ?? string.Empty;
                var kit2 = (string?)pair["kit2"]?["ref_num"] ?? string.Empty;
                if (kit1.Length == 0 || kit2.Length == 0) continue;
                // Takes the first total field present, in this order. For example, a pair with
                // only "totalCM": "45.2" gives 45.2. If none is present, the value is 0.
                var total = ParseFloat(pair["total_cm"] ?? pair["totalCM"] ?? pair["shared_cm"] ?? pair["cM"] ?? pair["kit1"]?["shared_cm"]);
                records.Add(new GM_ICW { kita = kit1, kitb = kit2, totalCM = total });
            }
            return records.Count > 0
                ? new ParsedCapture(Vendor, "ICW", records, ParsedCapture.EmptyContext) : null!;
        }

        /// <summary>
        /// Collects common ancestors and common locations from every numbered script variable on
        /// the page. Each kind is wrapped in one aggregate record, and only non-empty kinds are
        /// kept.
        /// </summary>
        private ParsedCapture ParseClusters(string body)
        {
            if (body.Length == 0) return null!;
            var kita = selfKit;
            // Without a known base kit, the first "kitNum" string in the body is used. If that is
            // absent too, kita stays empty and the result has no context.
            if (kita.Length == 0)
            {
                var m = Regex.Match(body, "\"kitNum\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success) kita = m.Groups[1].Value;
            }

            var ancestors = new List<GM_CommonAncestor>();
            foreach (JArray block in ExtractJsVarArrays(body, "commonAncestors_"))
                AddCommonAncestors(block, kita, ancestors);

            var locations = new List<GM_CommonLocation>();
            foreach (JArray block in ExtractJsVarArrays(body, "surnameTableData_"))
                AddCommonLocations(block, kita, locations);

            var records = new List<object>();
            if (ancestors.Count > 0) records.Add(new GmCommonAncestors(kita, ancestors));
            if (locations.Count > 0) records.Add(new GmCommonLocations(kita, locations));
            return records.Count > 0
                ? new ParsedCapture(Vendor, "Clusters", records, kita.Length > 0 ? new Dictionary<string, string> { ["kita"] = kita } : ParsedCapture.EmptyContext) : null!;
        }

        /// <summary>
        /// Appends one GM_CommonAncestor per object in the block. Non-object entries are skipped.
        /// kitb falls back to match_url when kit is absent.
        /// </summary>
        private static void AddCommonAncestors(JArray block, string kita, List<GM_CommonAncestor> batch)
        {
            foreach (JToken anc in block)
            {
                if (anc is not JObject o) continue;
                batch.Add(new GM_CommonAncestor
                {
                    kita = kita,
                    kitb = (string?)o["kit"] ?? (string?)o["match_url"],
                    match_name = (string?)o["match_name"],
                    match_cM = ParseDecimal(o["match_cM"]),
                    ancestor_name = (string?)o["aca_representative"],
                    first_name = StripTags((string?)o["tp_firstName"] ?? string.Empty),
                    last_name = (string?)o["tp_lastName"],
                    birth_year = (string?)o["tp_birthYear"],
                    death_year = (string?)o["tp_deathYear"],
                    birth_location = (string?)o["tp_birthLocation"],
                    death_location = (string?)o["tp_deathLocation"],
                    descendant = (string?)o["tp_descendant"],
                    tree_id = (string?)o["tree_url"],
                    tree_name = (string?)o["tree_name"],
                });
            }
        }

        /// <summary>
        /// Flattens each outer object's surnameClusters array into GM_CommonLocation rows. Outer
        /// entries without that array are skipped.
        /// </summary>
        private static void AddCommonLocations(JArray block, string kita, List<GM_CommonLocation> batch)
        {
            foreach (JToken outer in block)
            {
                if (outer is not JObject o || o["surnameClusters"] is not JArray clusters) continue;
                foreach (JToken cl in clusters)
                {
                    if (cl is not JObject c) continue;
                    var location = StripTags((string?)c["location"] ?? string.Empty);
                    var rawName = (string?)c["match_linked_to_tree"] ?? string.Empty;
                    var matchName = StripTags(rawName);
                    decimal matchCM = 0;
                    // The cM value is read from the first run of digits and dots enclosed by '>'
                    // and '<' in the raw HTML. If there is no such run, or it does not parse, the
                    // value stays 0.
                    var numberMatch = Regex.Match(rawName, ">([\\d.]+)<");
                    if (numberMatch.Success) decimal.TryParse(numberMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out matchCM);
                    // Drop the trailing "(NN cM)" — it duplicates match_cM.
                    var cmIndex = matchName.IndexOf(" cM)", StringComparison.Ordinal);
                    // For example, stripped text "Name (42.5 cM)" finds " cM)" at index 10. The
                    // last '(' before it is at 5, so the name becomes "Name".
                    if (cmIndex > 0)
                    {
                        var paren = matchName.LastIndexOf('(', cmIndex);
                        if (paren > 0) matchName = matchName.Substring(0, paren).Trim();
                    }
                    // Line-break tags become newlines before the tags are stripped, so the persons
                    // stay separated. The backslash form covers script-escaped closing tags.
                    var personsRaw = ((string?)c["treepersons"] ?? string.Empty)
                        .Replace("<br>", "\n").Replace("<\\/br>", "\n").Replace("</br>", "\n");
                    var persons = StripTags(personsRaw);
                    batch.Add(new GM_CommonLocation
                    {
                        kita = kita,
                        match_name = matchName,
                        match_cM = matchCM,
                        location = location,
                        person_count = ParseInt(c["treeperson_linked_to_location"]),
                        tree_persons = persons,
                    });
                }
            }
        }

        // ---- JS literal extraction (balanced brackets, quote-aware) ----

        private static List<JArray> ExtractJsVarArrays(string body, string prefix)
        {
            // Finds each occurrence of the prefix followed by digits, optional whitespace, '=' and
            // '['. For example, "commonAncestors_3 = [ ... ]" matches. Any occurrence that breaks
            // this pattern is skipped, and the search resumes past the prefix, so the loop always
            // advances.
            var arrays = new List<JArray>();
            var idx = 0;
            while ((idx = body.IndexOf(prefix, idx, StringComparison.Ordinal)) >= 0)
            {
                idx += prefix.Length;
                int digitsStart = idx;
                while (idx < body.Length && char.IsDigit(body[idx])) idx++;
                if (idx == digitsStart) continue;
                while (idx < body.Length && char.IsWhiteSpace(body[idx])) idx++;
                if (idx >= body.Length || body[idx] != '=') continue;
                idx++;
                while (idx < body.Length && char.IsWhiteSpace(body[idx])) idx++;
                if (idx >= body.Length || body[idx] != '[') continue;
                var array = BalancedArray(body, idx);
                if (array is null) continue;
                // Jumping past the extracted literal keeps nested text that repeats the prefix
                // from being matched again.
                idx += array.Length;
                try
                {
                    // Seen is called before each parse attempt and Dropped on a JSON failure. A
                    // malformed block is therefore counted and skipped without stopping the other
                    // blocks.
                    RowDrops.Seen();
                    arrays.Add(JArray.Parse(array));
                }
                catch (Newtonsoft.Json.JsonException exception) { RowDrops.Dropped(exception); }
            }
            return arrays;
        }

        /// <summary>
        /// Returns the text from the opening bracket at start through its matching close, or null
        /// if the string ends first. Brackets inside single- or double-quoted strings are ignored,
        /// and a backslash skips the next character. For example, [1,"a]",[2]] is returned whole.
        /// </summary>
        private static string? BalancedArray(string s, int start)
        {
            var depth = 0; var quote = '\0';
            for (var i = start; i < s.Length; i++)
            {
                var c = s[i];
                if (quote != '\0')
                {
                    if (c == '\\') i++;
                    else if (c == quote) quote = '\0';
                    continue;
                }
                if (c == '"' || c == '\'') quote = c;
                else if (c == '[') depth++;
                else if (c == ']' && --depth == 0) return s.Substring(start, i + 1 - start);
            }
            return null;
        }

        /// <summary>
        /// The non-greedy pattern removes each tag separately, so text between tags is kept. Only
        /// the ends of the result are trimmed.
        /// </summary>
        private static string StripTags(string html) => Regex.Replace(html, "<.*?>", string.Empty).Trim();

        /// <summary>
        /// Missing tokens, JSON null and unparseable text all become 0. The same holds for the
        /// decimal and float versions below, which use invariant-culture parsing, so "12.5" reads
        /// as 12.5.
        /// </summary>
        private static int ParseInt(JToken? t) => t is null || t.Type == JTokenType.Null ? 0 : (int.TryParse(t.ToString(), out var v) ? v : 0);
        private static decimal ParseDecimal(JToken? t) => t is null || t.Type == JTokenType.Null ? 0 : (decimal.TryParse(t.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0);
        private static float ParseFloat(JToken? t) => t is null || t.Type == JTokenType.Null ? 0 : (float.TryParse(t.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0);

        /// <summary>
        /// Matches keys without regard to case and returns the first match with its value
        /// unescaped. Segments without '=' or with an empty key are skipped. A URL without '?'
        /// gives null.
        /// </summary>
        private static string? QueryParam(string? url, string key)
        {
            if (url is null) return null;
            var q = url.IndexOf('?');
            if (q < 0) return null;
            foreach (var pair in url.Substring(q + 1).Split('&'))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                if (string.Equals(pair.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return null;
        }
    }
}
