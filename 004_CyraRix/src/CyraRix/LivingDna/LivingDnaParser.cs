/*
 * Turns captured JSON responses from api.livingdna.com into database rows (kits, matches, shared
 * segments and dashboard summaries), each batch wrapped in a ParsedCapture. Parse picks one
 * handler by URL substring. The barcode field links two handlers: a matches capture stores the kit
 * barcode, and a later segments capture reads it, because segment rows carry no owner. If no
 * matches capture has been parsed on this instance yet, segment rows get an empty barcode. Any
 * handler returns null when the response yields no rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyraRix.LivingDna
{
    /// <summary>
    /// Parses LivingDNA's internal API (<c>api.livingdna.com</c>).
    ///   .../profiles                       → { "key": { "profile": {… "name"}, … }, … }   (kit roster)
    ///   .../matches/{barcode}              → { "matches": [ LivingDNA_Matches… ], "total", … }
    ///   .../shared-segments/{relId}        → [ LivingDNA_Segments… ]
    ///   .../tests/{barcode}/dashboard      → { maternal, paternal, regions[] }
    /// </summary>
    public sealed class LivingDnaParser : IVendorParser
    {
        public string Vendor => "LivingDNA";

        // Last kit barcode seen on a matches URL; shared-segments rows carry no owner of
        // their own, so they are attributed to it.
        private string barcode = string.Empty;

        /// <summary>
        /// The substring tests run on the whole URL, query string included; "/matches/" needs its
        /// trailing slash, while "/profiles" and "/dashboard" match anywhere.
        /// </summary>
        public bool CanHandle(string url) =>
            VendorHost.Is(url, "api.livingdna.com") &&
            (url.Contains("/profiles") || url.Contains("/matches/") ||
             url.Contains("/shared-segments/") || url.Contains("/dashboard"));

        public ParsedCapture Parse(CapturedResponse response)
        {
            var body = response.Body.TrimStart();
            // Anything not starting with '{' or '[' after leading whitespace, such as an HTML
            // page, is rejected here before any JSON parser sees it.
            if (body.Length == 0 || (body[0] != '{' && body[0] != '['))
                return null;

            string path = response.Url;
            // The first substring that matches wins, so a URL containing both "/shared-segments/"
            // and "/matches/" is parsed as segments.
            if (path.Contains("/shared-segments/"))
                return ParseSegments(path, body);
            if (path.Contains("/matches/"))
                return ParseMatches(path, body);
            if (path.Contains("/profiles"))
                return ParseProfiles(body);
            if (path.Contains("/dashboard"))
                return ParseDashboard(path, body);
            return null;
        }

        // profiles returns one entry per kit under this account, keyed by the property
        // name; every entry with a profile becomes a kit row.
        private ParsedCapture ParseProfiles(string body)
        {
            JObject root = JObject.Parse(body);
            List<object> rows = new List<object>();

            // Each top-level property is one kit; its name becomes the kit guid and also the
            // display name when the profile has no "name". Entries whose profile is missing or
            // JSON null are skipped.
            foreach (JProperty property in root.Properties())
            {
                JToken profile = property.Value["profile"];
                if (profile == null || profile.Type == JTokenType.Null)
                    continue;

                rows.Add(new DNA_Kits
                {
                    company = "LivingDNA",
                    guid = property.Name,
                    name = (string)profile["name"] ?? property.Name,
                    created_date = DateTime.Now.ToString("yyyy-MM-dd"),
                });
            }

            // A roster with no usable profiles returns null rather than an empty Kits capture.
            return rows.Count == 0 ? null : new ParsedCapture(Vendor, "Kits", rows, ParsedCapture.EmptyContext);
        }

        // The kit's barcode is the path segment after "matches" — the owner of these rows.
        private ParsedCapture ParseMatches(string url, string body)
        {
            // For ".../matches/ABC123?page=2", SegmentAfter returns "ABC123". With no segment
            // after "matches", the barcode from the previous matches capture is reused, which may
            // still be empty.
            string kitBarcode = SegmentAfter(url, "matches") ?? barcode;
            // The barcode is stored before the body is checked, so a response without a "matches"
            // array still updates the owner later used for segments.
            if (kitBarcode.Length > 0)
                barcode = kitBarcode;

            JArray matches = JObject.Parse(body)["matches"] as JArray;
            if (matches == null || kitBarcode.Length == 0)
                return null;

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            List<object> rows = new List<object>();
            foreach (JToken m in matches)
            {
                string bc = (string)m["barcode"];
                // Rows skipped here come before RowDrops.Seen, so they are not counted as seen or
                // dropped.
                if (bc == null || bc.Length == 0) continue;   // no relationship to key a row
                try
                {
                    // A cast failure inside the initializer, for example a non-numeric "id", lands
                    // in the catch and drops only that row.
                    RowDrops.Seen();
                    rows.Add(new LivingDNA_Matches
                    {
                        barcode = kitBarcode,
                        matchId = (int?)m["id"],
                        matchBarcode = (string)m["barcode"],
                        Name = (string)m["name"],
                        username = (string)m["username"],
                        gender = (int?)m["gender"],
                        dateOfBirth = (string)m["dateOfBirth"],
                        countryOfBirth = (string)m["countryOfBirth"],
                        photo = (string)m["photo"],
                        bio = (string)m["bio"],
                        rel_id = (int?)m["rel_id"] ?? (int?)m["relId"],  // either spelling
                        segmentCount = (int?)m["segmentCount"],
                        predictedRelationship = (string)m["predictedRelationship"],
                        degree = (string)m["degree"],
                        dnaShared = (decimal?)m["dnaShared"],
                        dnaSharedPercentage = (string)m["dnaSharedPercentage"],
                        sharedSegment = (decimal?)m["sharedSegment"],
                        sharedMatchesCount = (int?)m["sharedMatchesCount"],
                        newRecord = (bool?)m["newRecord"],
                        inNetwork = (bool?)m["inNetwork"],
                        messaging = (bool?)m["messaging"],
                        activityLevel = (string)m["activityLevel"],
                        yHaplogroup = (string)m["yHaplogroup"],
                        mtHaplogroup = (string)m["mtHaplogroup"],
                        permissionsType = m["permissionsType"]?.Type == JTokenType.Array
                            ? m["permissionsType"].ToString(Formatting.None) : null,
                        version = (int?)m["version"],
                        created_date = today,
                    });
                }
                catch (Exception ex) { RowDrops.Dropped(ex); }
            }

            // The owner's kit is added alongside its matches, named by its barcode as a fallback.
            if (rows.Count > 0)
                rows.Add(new KitWithFallbackName(new DNA_Kits
                {
                    company = "LivingDNA",
                    guid = kitBarcode,
                    name = kitBarcode,
                    created_date = today,
                }));

            var context = new Dictionary<string, string>();
            if (kitBarcode.Length > 0) context["barcode"] = kitBarcode;
            // The body is parsed a second time just to read "total"; totalAvailable is added only
            // when it is present.
            int? total = (int?)JObject.Parse(body)["total"];
            if (total.HasValue) context["totalAvailable"] = total.Value.ToString();

            // When every row was skipped or dropped, the context built above is discarded and null
            // is returned.
            return rows.Count == 0 ? null : new ParsedCapture(Vendor, "MatchList", rows, context);
        }

        private ParsedCapture ParseSegments(string url, string body)
        {
            // JToken.Parse is used because this endpoint returns a top-level array; an object body
            // gives null here.
            JArray segments = JToken.Parse(body) as JArray;
            if (segments == null) return null;

            // The owner is the kit from the last matches capture; the relative's rel_id
            // is the segment after "shared-segments".
            int relId = int.TryParse(SegmentAfter(url, "shared-segments"), out int parsed) ? parsed : 0;
            // For ".../shared-segments/4521" relId is 4521; a missing, non-numeric, zero or
            // negative segment ends parsing.
            if (relId <= 0)
                return null;
            // The owner is the barcode field as it stands now; when it is empty the context below
            // leaves out "barcode".
            string ownerBarcode = barcode;

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            List<object> rows = new List<object>();
            // Every array element becomes a row with no filtering; absent keys such as CHROM just
            // leave that column null.
            foreach (JToken s in segments)
            {
                rows.Add(new LivingDNA_Segments
                {
                    barcode = ownerBarcode,
                    rel_id = relId,
                    chromosome = (int?)s["CHROM"],
                    cmStart = (decimal?)s["CM_START"],
                    cmStop = (decimal?)s["CM_STOP"],
                    bpStart = (long?)s["BP_START"],
                    bpStop = (long?)s["BP_STOP"],
                    created_date = today,
                });
            }

            if (rows.Count == 0)
                return null; // empty == no payload: "nothing learned", not "relative is empty"

            var context = new Dictionary<string, string> { ["relId"] = relId.ToString() };
            if (ownerBarcode.Length > 0) context["barcode"] = ownerBarcode;
            return new ParsedCapture(Vendor, "Segments", rows, context);
        }

        /// <summary>
        /// The kit-level maternal/paternal origin summary, repeated on every dashboard row
        /// of that kit.
        /// </summary>
        private struct DashboardSummary
        {
            /// <summary>
            /// Taken from the URL, not from the body.
            /// </summary>
            public string kitBarcode;
            public string matGroup, matPct, matRegion;
            public string patGroup, patPct, patRegion;
            public string createdDate;
        }

        /// <summary>
        /// The summary is passed by ref and only read; every row copies the same maternal, paternal
        /// and date values.
        /// </summary>
        private static LivingDNA_Dashboard BuildDashboardRow(JToken region, ref DashboardSummary a)
        {
            return new LivingDNA_Dashboard
            {
                barcode = a.kitBarcode,

                // One row per contributing region; when the array is empty (no regional
                // attribution) the region columns just go unset rather than dropping the
                // summary block below.
                regionTitle = (string)region?["title"],
                regionPercentage = (string)region?["percentage"],
                regionColour = (string)region?["colour"],

                maternalGroup = a.matGroup,
                maternalPercentage = a.matPct,
                maternalRegion = a.matRegion,
                paternalGroup = a.patGroup,
                paternalPercentage = a.patPct,
                paternalRegion = a.patRegion,

                created_date = a.createdDate,
            };
        }

        private ParsedCapture ParseDashboard(string url, string body)
        {
            // /tests/{barcode}/dashboard — the kit's barcode is the segment after "tests".
            var a = new DashboardSummary { kitBarcode = SegmentAfter(url, "tests") };
            // Without a barcode the rows would have no kit to attach to, so the capture is
            // dropped.
            if (a.kitBarcode == null || a.kitBarcode.Length == 0) return null;

            JObject root = JObject.Parse(body);
            // The ?. operators let a body without a maternal or paternal object still produce
            // rows, with those columns null.
            a.matGroup = (string)root["maternal"]?["group"];
            a.matPct = (string)root["maternal"]?["percentage"];
            a.matRegion = (string)root["maternal"]?["region"];
            a.patGroup = (string)root["paternal"]?["group"];
            a.patPct = (string)root["paternal"]?["percentage"];
            a.patRegion = (string)root["paternal"]?["region"];
            // A single date is computed once so all rows of one dashboard carry the same
            // created_date.
            a.createdDate = DateTime.Now.ToString("yyyy-MM-dd");

            List<object> rows = new List<object>();
            JArray regions = root["regions"] as JArray;
            // A missing, non-array or empty "regions" value yields exactly one row with null
            // region columns; three regions yield three rows.
            if (regions != null && regions.Count > 0)
                foreach (JToken r in regions)
                    rows.Add(BuildDashboardRow(r, ref a));
            else
                rows.Add(BuildDashboardRow(null, ref a));

            // Once a barcode is found, this handler always returns a capture, since at least one
            // row is always built.
            return new ParsedCapture(Vendor, "Dashboard", rows,
                new Dictionary<string, string> { ["barcode"] = a.kitBarcode });
        }

        /// <summary>First path segment after <paramref name="keyword"/> ("matches", "tests"…).</summary>
        private static string SegmentAfter(string url, string keyword)
        {
            // The query string is removed first so that a keyword or value in it is never matched.
            string path = url.Split('?')[0];
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The keyword match ignores case and takes its first occurrence. For
            // ".../tests/ABC/dashboard" the parts end "tests", "ABC", "dashboard", so "ABC" is
            // returned.
            int i = Array.FindIndex(parts, p => p.Equals(keyword, StringComparison.OrdinalIgnoreCase));
            // When the keyword is the last segment or absent, the result is null.
            return i >= 0 && i + 1 < parts.Length ? parts[i + 1] : null;
        }
    }
}
