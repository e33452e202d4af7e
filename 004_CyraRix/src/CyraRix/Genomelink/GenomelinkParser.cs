using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyraRix.Genomelink
{
    /// <summary>
    /// Parses Genomelink's internal API (genomelink.io/dna-match/api/…).
    /// Tables (all keyed OwnerUserId=the import account's Genomelink user_id, taken from the
    /// match-list/detail/shared URL):
    ///   /dna-match/api/match/{ownerId}               -> {"data":[...]}
    ///   /dna-match/api/match/{ownerId}/{…}           -> detail of ONE match; kinship_description lives here
    ///   /dna-match/api/shared/{ownerId}/{matchId}    -> {"data":[…icw rows…]}
    /// </summary>
    public sealed class GenomelinkParser : IVendorParser
    {
        private const string MatchPrefix = "/dna-match/api/match/";
        private const string SharedPrefix = "/dna-match/api/shared/";

        public string Vendor => "Genomelink";

        public bool CanHandle(string url) =>
            VendorHost.Is(url, "genomelink.io") &&
            (url.Contains(MatchPrefix) || url.Contains(SharedPrefix));

        public ParsedCapture Parse(CapturedResponse response)
        {
            string body = response.Body.TrimStart();
            if (body.Length == 0 || (body[0] != '{' && body[0] != '['))
                return null;

            // The query string is dropped; only the path is used.
            string path = response.Url.Split('?')[0];
            // Shared-match URLs go to ICW parsing; every other Genomelink URL here goes through
            // the match-prefix branch below.
            if (path.Contains(SharedPrefix))
                return ParseShared(path, body);
            if (path.Contains(MatchPrefix))
            {
                string[] segs = AfterPrefix(path, MatchPrefix);
                // One segment after the prefix means the match list, two or more mean one match's
                // detail. With no segments the owner id is missing, so nothing is produced.
                return segs.Length >= 2 ? ParseMatchDetail(segs, body) : ParseMatchList(segs, body);
            }
            return null;
        }

        // ---- match list & detail ------------------------------------------------------------

        // The list URL's first segment is the import account's user_id.
        private ParsedCapture ParseMatchList(string[] segs, string body)
        {
            // The owner id comes only from the URL; list rows carry no owner of their own.
            int? owner = ParseId(segs.ElementAtOrDefault(0));
            if (owner == null) return null;

            JArray rows = JObject.Parse(body)["data"] as JArray;
            if (rows == null) return null;

            var matches = new List<object>();
            foreach (JToken m in rows)
            {
                try
                {
                    // Each row is counted before it is built, so thrown rows are reported as
                    // dropped. Rows without an integer user_id return null and are neither kept
                    // nor reported.
                    RowDrops.Seen();
                    Genomelink_Matches row = BuildMatch(m, owner.Value, kinshipDescription: null);
                    if (row != null) matches.Add(row);
                }
                catch (Exception ex) { RowDrops.Dropped(ex); }
            }
            // The owner kit row is appended after the matches and only when at least one match
            // survived, so an empty list adds no kit.
            if (matches.Count > 0) AddOwnerKit(matches, owner.Value);

            return matches.Count == 0 ? null : new ParsedCapture(Vendor, "MatchList", matches, OwnerContext(owner.Value));
        }

        private ParsedCapture ParseMatchDetail(string[] segs, string body)
        {
            int? owner = ParseId(segs.ElementAtOrDefault(0));
            if (owner == null) return null;

            // "data" is an OBJECT here, not the array above
            JObject root = JObject.Parse(body);
            // Falls back to the root object when "data" is missing or not an object.
            JToken m = root["data"] as JObject ?? (JToken)root;
            // The detail payload is where kinship_description is found. List rows pass null, and
            // BuildMatch then reads the field from the row itself.
            string kinshipDescription = (string)m["kinship_description"];
            Genomelink_Matches row = BuildMatch(m, owner.Value, kinshipDescription);
            if (row == null) return null;

            var matches = new List<object> { row };
            // A detail capture is emitted as a one-row "MatchList" with no owner kit row. This
            // lets it merge with list rows for the same match.
            return new ParsedCapture(Vendor, "MatchList", matches, OwnerContext(owner.Value));
        }

        private static Genomelink_Matches BuildMatch(JToken m, int ownerUserId, string kinshipDescription)
        {
            JToken userId = m["user_id"];
            // Only a JSON integer counts as an id; a quoted number such as "123" rejects the row.
            if (userId == null || userId.Type != JTokenType.Integer) return null;    // no identity → nothing to attribute
            return new Genomelink_Matches
            {
                ownerUserId = ownerUserId,
                userId = (int?)m["user_id"],
                publicProfileId = (string)m["public_profile_id"],
                Name = (string)m["name"],
                initials = (string)m["initials"],
                pic = (string)m["pic"],
                provider = (string)m["provider"],
                parentship = (string)m["parentship"],
                allParentship = m["all_parentship"]?.Type == JTokenType.Array
                    ? m["all_parentship"].ToString(Formatting.None) : null,
                primaryKinship = (string)m["primary_kinship"],
                kinshipDescription = kinshipDescription ?? (string)m["kinship_description"],
                sharedCM = (decimal?)m["shared_mgen"],
                percentage = m["percentage"]?.ToString(),               // taken as text whatever its JSON type
                sharedMatchesCount = (int?)m["shared_matches_count"],
                markersCompared = (int?)m["markers_compared"],
                birthPlace = m["birth_place"]?.ToString(),
                birthYear = m["birth_year"]?.ToString(),
                age = m["age"]?.ToString(),
                email = (string)m["email"],
                lineage = (string)m["lineage"],
                limited = Bool(m["limited"]),
                isPoked = Bool(m["is_poked"]),
                canPoke = Bool(m["can_poke"]),
                connectionRequest = Bool(m["connection_request"]),
                hasGedcom = Bool(m["has_gedcom"]),
                hasSharedSurnames = Bool(m["has_shared_surnames"]),
                hasFamilyUrls = Bool(m["has_family_urls"]),
                featured = Bool(m["featured"]),
                sharedFamilySurnamesCount = (int?)m["shared_family_surnames_count"],
                algorithmicSortKey = (int?)m["algorithmic_sort_key"],
                backgroundColor = (string)m["background_color"],
                color = (string)m["color"],
                created_date = DateTime.Now.ToString("yyyy-MM-dd"),
            };
        }

        // Only reachable when at least one match row was kept. ownerUserId is Genomelink's
        // kit id (one account = one kit) — guid is its string form and the display name a
        // generic placeholder, so the roster is never blank.
        private static void AddOwnerKit(List<object> rows, int ownerUserId)
        {
            rows.Add(new KitWithFallbackName(new DNA_Kits
            {
                company = "Genomelink",
                guid = ownerUserId.ToString(),
                name = $"Genomelink User {ownerUserId}",
                created_date = DateTime.Now.ToString("yyyy-MM-dd"),
            }));
        }

        private static Dictionary<string, string> OwnerContext(int ownerUserId) =>
            new Dictionary<string, string> { ["ownerUserId"] = ownerUserId.ToString() };

        /// <summary>
        /// An object value counts as true, a missing or null value as unknown; anything else
        /// is converted as a JSON boolean.
        /// </summary>
        private static bool? Bool(JToken t)
        {
            if (t == null) return null;
            switch (t.Type)
            {
                // Any object, even an empty {}, becomes true.
                case JTokenType.Object: return true;
                case JTokenType.Null: return null;
                // A string or number is converted by Json.NET's boolean cast, which can throw on
                // text that is not a boolean.
                default: return (bool?)t;
            }
        }

        // In-common-with rows for one match of the owner; rows without an integer user_id
        // are skipped.
        private ParsedCapture ParseShared(string path, string body)
        {
            // /dna-match/api/shared/{owner}/{match}
            string[] segs = AfterPrefix(path, SharedPrefix);
            // The owner id, the match id and a "data" array must all be present; if any is missing
            // the method falls through to return null.
            if (ParseId(segs.ElementAtOrDefault(0)) is int owner &&
                ParseId(segs.ElementAtOrDefault(1)) is int match &&
                JObject.Parse(body)["data"] is JArray icws)
            {
                // Read once so every row of one capture carries the same date.
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                var rows = new List<object>();
                foreach (JToken i in icws)
                {
                    JToken userId = i["user_id"];
                    if (userId == null || userId.Type != JTokenType.Integer)
                        continue;   // no identity → nothing to attribute (same rule as match rows)

                    rows.Add(new Genomelink_ICW
                    {
                        ownerUserId = owner,
                        matchUserId = match,
                        icwUserId = (int?)i["user_id"],
                        Name = (string)i["name"],
                        parentship = (string)i["parentship"],
                        primaryKinship = (string)i["primary_kinship"],
                        sharedCM = (decimal?)i["shared_mgen"],
                        percentage = i["percentage"]?.ToString(),
                        provider = (string)i["provider"],
                        sharedMatchesCount = (int?)i["shared_matches_count"],
                        created_date = today,
                    });
                }

                // Context uses the URL's owner, plus the match the ICWs were listed for.
                if (rows.Count == 0) return null;
                // The context keys the capture by both ids, so ICW rows are stored per owner and
                // match pair.
                var context = OwnerContext(owner);
                context["matchUserId"] = match.ToString();
                return new ParsedCapture(Vendor, "ICW", rows, context);
            }

            return null;
        }

        /// <summary>
        /// Returns the leading positive integer of a path segment, before any '_' or '.',
        /// or null when there isn't one.
        /// </summary>
        private static int? ParseId(string segment)
        {
            if (segment == null) return null;
            // "123_x" gives 123 and "45.json" gives 45. "0", "-5", "abc" and values beyond int
            // range give null.
            return int.TryParse(segment.Split('_', '.')[0], out int id) && id > 0 ? id : (int?)null;
        }

        /// <summary>
        /// Path segments after a Genomelink prefix, wherever the prefix sits in the path.
        /// </summary>
        private static string[] AfterPrefix(string path, string prefix)
        {
            // Ordinal match on the first occurrence. For "/a/dna-match/api/match/77/9/" this
            // yields ["77","9"]; empty segments from doubled slashes are dropped.
            var at = path.IndexOf(prefix, StringComparison.Ordinal);
            return at < 0
                ? Array.Empty<string>()
                : path.Substring(at + prefix.Length).Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
