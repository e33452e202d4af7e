/*
 * Converts captured 23andMe responses into database row objects wrapped in a ParsedCapture.
 * CanHandle screens a URL by host and path. Parse repeats those path tests in order: the profile
 * page goes to a brace-matching HTML extractor, and each JSON body goes to one endpoint-specific
 * method. Each method reads its ids from fixed positions of the slash-split URL, builds rows from
 * the JSON, and returns null when nothing usable was found. Match-list and family-tree parsing
 * count each element through RowDrops and skip only the failing one, while the
 * ancestry-composition tree is flattened recursively into summary and segment lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyraRix.TwentyThreeAndMe;

// Turns a 23andMe response into the rows for the matching database tables.
//
// The full profile page HTML is also recognized. It embeds a
// `targetProfile: {...}` object carrying birth year / time_last_active /
// about_me / genotype_status, which is turned into a profile details update.

/// <summary>
/// 23andMe vendor parser. Recognizes the match-list, ICW, segments,
/// haplogroups, family-background, family-tree ajax/annotations,
/// ancestry-composition and profile-page endpoints and turns each into a
/// ParsedCapture holding the rows for that endpoint.
/// </summary>
public sealed class TwentyThreeAndMeParser : IVendorParser
{
	/// <summary>
	/// Parse requires this on the query-stripped URL before any JSON endpoint is dispatched. It is
	/// case-insensitive, so upper-case hex also passes.
	/// </summary>
	private static readonly Regex PsidPattern = new("/p/([a-f0-9]+)/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	// Full profile page HTML (distinct from the /relatives/ajax?target_id= and
	// ?eid= sub-endpoints, which are longer strings — ^...$ rejects those).
	private static readonly Regex ProfilePagePattern = new(@"^/profile/([a-f0-9]+)/?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Passed as the first argument of every ParsedCapture built below.
	/// </summary>
	public string Vendor => "23andMe";

	/// <summary>
	/// The host is checked first, then the endpoints. The ajax list is tested with EndsWith on the
	/// query-stripped string, so a query string doesn't defeat it. The other tests use Contains on
	/// the full URL, so their substrings may also match inside the query. Haplogroup results need
	/// both the compute-result path and the word haplogroup. A URL accepted here that no branch of
	/// Parse matches yields null there.
	/// </summary>
	public bool CanHandle(string url)
	{
		if (!VendorHost.Is(url, "you.23andme.com")) return false;
		var urlStr = url.Split('?')[0];
		return (urlStr.EndsWith("/relatives/ajax/") || urlStr.EndsWith("/relatives/ajax")
				|| url.Contains("/relatives_in_common/") || url.Contains("/genetic_relationship/")
				|| (url.Contains("/ancestry/compute-result/") && url.Contains("haplogroup"))
				|| url.Contains("/family_background/") || url.Contains("/family/tree/ajax/") || url.Contains("/family/tree/annotations/")
				|| url.Contains("/reports/segments/")
				|| ProfilePagePattern.IsMatch(VendorHost.PathOf(url)));
	}

	/// <summary>
	/// The first matching branch wins. For example, a URL containing both /relatives_in_common/ and
	/// /genetic_relationship/ goes to ParseIcw.
	/// </summary>
	public ParsedCapture? Parse(CapturedResponse response)
	{
		var url = response.Url;
		var urlStr = url.Split('?')[0];

		// The profile page is tested before the JSON checks because its body is HTML. Its path,
		// ^/profile/<hex>/?$, can never contain the /p/ segment that the check below demands.
		var profileMatch = ProfilePagePattern.Match(VendorHost.PathOf(url));
		if (profileMatch.Success) return ParseProfilePage(profileMatch.Groups[1].Value, response.Body);

		// Every other endpoint here returns JSON (array or object) — a cheap
		// first-char check avoids a throwaway JToken.Parse on HTML bodies.
		var trimmed = response.Body.TrimStart();
		if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '[')) return null;
		if (!PsidPattern.IsMatch(urlStr)) return null;

		if (urlStr.EndsWith("/relatives/ajax/") || urlStr.EndsWith("/relatives/ajax"))
			return ParseMatches(url, trimmed);
		if (url.Contains("/relatives_in_common/"))
			return ParseIcw(url, trimmed);
		if (url.Contains("/genetic_relationship/"))
			return ParseSegments(url, trimmed);
		if (url.Contains("/ancestry/compute-result/") && url.Contains("haplogroup"))
			return ParseHaplogroups(url, trimmed);
		if (url.Contains("/family_background/"))
			return ParseFamilyBackground(url, trimmed);
		if (url.Contains("/family/tree/ajax/"))
			return ParseFamilyTree(url, trimmed);
		if (url.Contains("/family/tree/annotations/"))
			return ParseFamilyTreeAnnotations(url, trimmed);
		if (url.Contains("/reports/segments/"))
			return ParseComposition(url, trimmed);
		return null;
	}

	// ---------------- profile page ----------------

	private ParsedCapture? ParseProfilePage(string ehid, string html)
	{
		// Only the first occurrence of the marker is used, together with the first brace after it.
		// A missing marker or brace yields null.
		const string marker = "targetProfile:";
		var markerIndex = html.IndexOf(marker, StringComparison.Ordinal);
		var openBrace = markerIndex < 0 ? -1 : html.IndexOf('{', markerIndex);
		if (openBrace < 0) return null;

		// Scans forward counting brace depth to find the matching close brace, ignoring braces
		// inside double-quoted strings. Inside a string, a backslash skips the next character, so
		// an escaped quote doesn't end the string. For {"a":"}"}, the quoted } is ignored and
		// depth returns to 0 only at the final brace.
		var depth = 0;
		var closeBrace = -1;
		var inString = false;
		for (var i = openBrace; i < html.Length; i++)
		{
			var ch = html[i];
			if (inString)
			{
				if (ch == '\\') i++;
				else if (ch == '"') inString = false;
			}
			else if (ch == '"') inString = true;
			else if (ch == '{') depth++;
			else if (ch == '}' && --depth == 0) { closeBrace = i; break; }
		}
		// An object cut off before its closing brace never returns depth to zero, so no capture is
		// made.
		if (closeBrace < 0) return null;

		JObject target;
		// The range includes both braces. Text that fails to parse yields null instead of
		// throwing.
		try { target = JObject.Parse(html[openBrace..(closeBrace + 1)]); }
		catch (JsonException) { return null; }

		// Missing keys become empty strings, so the all-empty test below can detect a blank
		// object.
		var update = new RelativeProfileDetailsUpdate(
			Ehid: ehid,
			BirthYear: target["birth_year"]?.ToString() ?? string.Empty,
			TimeLastActive: target["time_last_active"]?.ToString() ?? string.Empty,
			AboutMe: target["about_me"]?.ToString() ?? string.Empty,
			GenotypeStatus: target["genotype_status"]?.ToString() ?? string.Empty);
		// An empty targetProfile (page not rendered, login wall) still
		// matches the marker — skip so no pointless zero-field capture is returned.
		if (update.BirthYear.Length == 0 && update.TimeLastActive.Length == 0 && update.AboutMe.Length == 0 && update.GenotypeStatus.Length == 0)
			return null;

		// A single-row Profile capture, keyed by the id taken from the URL path.
		return new ParsedCapture(Vendor, "Profile", [update], new Dictionary<string, string> { ["ehid"] = ehid });
	}

	// ---------------- match list (the heart of it: kit + relatives + shares) ----------------

	private static string[] Parts(string url) => url.Split('/', StringSplitOptions.RemoveEmptyEntries);

	/// <summary>
	/// Expects a bare JSON array. Each element yields a relative row and, when it has a
	/// relative_profile_id, a share row right after it. An element whose conversion throws is
	/// reported to RowDrops.Dropped and skipped, while the rest still go through.
	/// </summary>
	private ParsedCapture? ParseMatches(string url, string body)
	{
		var parts = Parts(url);
		// Fewer than four segments leaves no id position to read.
		if (parts.Length < 4) return null;
		var psid = parts[3];                         // https://you.23andme.com/p/<psid>/relatives/ajax/
		var rows = new List<object>();
		foreach (var match in JArray.Parse(body))
		{
			try
			{
				// Seen runs once per element before building, so each failure reported by Dropped
				// belongs to an element counted here.
				RowDrops.Seen();
				rows.Add(BuildRelative(psid, match));
				var share = BuildShare(psid, match);
				if (share is not null) rows.Add(share);
			}
			catch (Exception ex)
			{
				RowDrops.Dropped(ex);
			}
		}
		if (rows.Count == 0) return null;
		// Appended last and only when at least one row was built. The id serves as both guid and
		// name. created_date includes the time, unlike the date-only stamps on relative and share
		// rows.
		rows.Add(new KitWithFallbackName(new DNA_Kits
		{
			company = "23andMe", guid = psid, name = psid,
			created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
		}));
		return new ParsedCapture(Vendor, "MatchList", rows, new Dictionary<string, string> { ["psid"] = psid });
	}

	// Share row, only for matches carrying a relative_profile_id.
	private static MeAnd23W_Shares? BuildShare(string psid, JToken match)
	{
		// A missing, null or empty relative_profile_id means no share row.
		var ehid = (string?)match["relative_profile_id"];
		if (string.IsNullOrEmpty(ehid)) return null;
		// Each name part falls back from the full name to the initial, with double quotes
		// stripped. Trim removes the lone space when one side is empty, so first "A" with no last
		// name gives "A".
		var fname = ((string?)match["first_name"] ?? (string?)match["first_initial"] ?? string.Empty).Replace("\"", "");
		var lname = ((string?)match["last_name"] ?? (string?)match["last_initial"] ?? string.Empty).Replace("\"", "");
		return new MeAnd23W_Shares
		{
			psid = psid,
			guid = ehid,
			name = (fname + " " + lname).Trim(),
			source = "23andMe",
			created_date = DateTime.Now.ToString("yyyy-MM-dd"),
		};
	}

	// Relative row.
	private static MeAnd23W_Relatives BuildRelative(string psid, JToken match)
	{
		// Same name rules as BuildShare, so the relative and share rows built from one element
		// carry the same name.
		var fname = ((string?)match["first_name"] ?? (string?)match["first_initial"] ?? string.Empty).Replace("\"", "");
		var lname = ((string?)match["last_name"] ?? (string?)match["last_initial"] ?? string.Empty).Replace("\"", "");

		// PredictedRange joins the two entries of relationship_range with a hyphen, so [3,5] gives
		// "3-5". When the key is absent, both sides are null and the result is just "-". Several
		// columns are set to empty strings here instead of being read from the match.
		var relative = new MeAnd23W_Relatives
		{
			psid = psid,
			Name = (fname + " " + lname).Trim(),
			Sex = (string?)match["sex"],
			BirthYear = string.Empty,
			Relationship = (string?)match["overridden_relationship_id"],
			PredictedRelationship = (string?)match["predicted_relationship_id"],
			PredictedRange = (string?)match["relationship_range"]?[0] + "-" + (string?)match["relationship_range"]?[1],
			DNAShared = (string?)match["ibd_proportion"],
			SegmentsShared = (string?)match["num_segments"],
			Birthplace = string.Empty,
			Ancestry = string.Empty,
			first = fname,
			last = lname,
			visible = string.Empty,
			disc = string.Empty,
			can_resend = string.Empty,
			resend_date = string.Empty,
			eiid = string.Empty,
			created_date = DateTime.Now.ToString("yyyy-MM-dd"),
		};

		// current_location can be absent or null — leave the three fields
		// it feeds empty rather than dropping the whole row.
		var currentLocation = match["current_location"];
		// A missing key and an explicit JSON null both take the empty branch.
		if (currentLocation is not null && currentLocation.Type != JTokenType.Null)
		{
			var parts = new List<string>();
			if (currentLocation["city"]?.ToString() != "") parts.Add(currentLocation["city"]?.ToString()!);
			if (currentLocation["county"]?.ToString() != "") parts.Add(currentLocation["county"]?.ToString()!);
			if (currentLocation["state"]?.ToString() != "") parts.Add(currentLocation["state"]?.ToString()!);
			if (currentLocation["country"]?.ToString() != "") parts.Add(currentLocation["country"]?.ToString()!);
			// Joins the non-empty parts in city, county, state, country order. City "Oslo", empty
			// county and state, country "Norway" gives "Oslo, Norway".
			relative.Residence = string.Join(", ", parts.Where(p => !string.IsNullOrEmpty(p)));
			relative.CurrentLocationLat = currentLocation["latitude"]?.ToString() ?? string.Empty;
			relative.CurrentLocationLong = currentLocation["longitude"]?.ToString() ?? string.Empty;
		}
		else
		{
			relative.Residence = string.Empty;
			relative.CurrentLocationLat = string.Empty;
			relative.CurrentLocationLong = string.Empty;
		}

		// The surnames token's indented ToString text is flattened by removing line breaks, quotes
		// and brackets. A two-name array becomes the names separated by commas, still carrying the
		// indentation spaces ToString inserted.
		relative.FamilySurnames = match["surnames"]?.ToString()?.Replace("\n", "")?.Replace("\r", "")?.Replace("\"", "")?.Replace("[", "")?.Replace("]", "") ?? string.Empty;

		var rawFamilyLocations = match["raw_family_locations"];
		// Only a non-empty array is joined. A string or object value yields an empty string.
		relative.FamilyLocations = (rawFamilyLocations is not null && rawFamilyLocations.Type == JTokenType.Array && rawFamilyLocations.HasValues)
			? string.Join(", ", rawFamilyLocations.Select(loc => loc.ToString()))
			: string.Empty;

		// Gets the same character stripping as surnames, so the note stays on one line without
		// quotes or brackets.
		relative.Notes = (match.Value<string>("note") ?? string.Empty).Replace("\n", "").Replace("\r", "").Replace("\"", "").Replace("[", "").Replace("]", "");
		relative.SharingStatus = match["is_open_sharing"]?.ToString() ?? string.Empty;

		// A flag counts only when it converts to true, and labels are listed in fixed order. A
		// message plus an outbound invitation gives "Messaged, Pending Outbound".
		var introStatus = new List<string>();
		if (match["has_exchanged_message"]?.ToObject<bool>() == true) introStatus.Add("Messaged");
		if (match["has_pending_inbound_invitation"]?.ToObject<bool>() == true) introStatus.Add("Pending Inbound");
		if (match["has_pending_outbound_invitation"]?.ToObject<bool>() == true) introStatus.Add("Pending Outbound");
		relative.IntroductionStatus = introStatus.Count > 0 ? string.Join(", ", introStatus) : string.Empty;

		relative.added = match["date_opted_in"]?.ToString() ?? string.Empty;
		// Unlike most fields above, these direct string casts keep null when the key is missing.
		relative.patsid = (string?)match["is_paternal_side"];
		relative.matside = (string?)match["is_maternal_side"];
		relative.rel_user = (string?)match["overridden_relationship_id"];
		relative.rel_alg = (string?)match["predicted_relationship_id"];
		relative.img = (string?)match["profile_image_url"];
		relative.ehid = (string?)match["relative_profile_id"];
		relative.eid = (string?)match["profile_id"];
		relative.url = (string?)match["profile_url"];
		relative.MaxSegmentLength = match["max_segment_length"]?.ToString() ?? string.Empty;
		// Defaults to the text "false" when missing. A present JSON boolean is rendered by
		// ToString as "True" or "False", so this column can hold either spelling.
		relative.IsFavorite = match["is_favorite"]?.ToString() ?? "false";

		var grandparentLocations = match["grandparent_birth_locations"];
		// Stored as compact JSON text, so the nested structure fits in one column.
		relative.GrandparentLocations = (grandparentLocations is not null && grandparentLocations.Type != JTokenType.Null)
			? grandparentLocations.ToString(Formatting.None) : string.Empty;
		relative.TimeLastActive = match["time_last_active"]?.ToString() ?? string.Empty;
		relative.HasFamilySearch = match["has_familysearch"]?.ToString() ?? "false";

		var privacyContexts = match["privacy_contexts"];
		relative.PrivacyContexts = (privacyContexts is not null && privacyContexts.Type == JTokenType.Array && privacyContexts.HasValues)
			? string.Join(", ", privacyContexts.Select(pc => pc.ToString())) : string.Empty;
		relative.HasExchangedMessage = match["has_exchanged_message"]?.ToString() ?? "false";
		relative.HasPendingInboundInvitation = match["has_pending_inbound_invitation"]?.ToString() ?? "false";
		relative.HasPendingOutboundInvitation = match["has_pending_outbound_invitation"]?.ToString() ?? "false";
		relative.TreeNodeId = match["tree_node_id"]?.ToString() ?? string.Empty;
		relative.Initials = match["initials"]?.ToString() ?? string.Empty;

		return relative;
	}

	// ---------------- in-common relatives ----------------

	private ParsedCapture? ParseIcw(string url, string body)
	{
		// The query is stripped before splitting, so it can't stick to the last path segment. For
		// .../p/abc/relatives_in_common/def/, this yields abc and def.
		var parts = Parts(url.Split('?')[0]);
		if (parts.Length < 6) return null;
		var psid = parts[3];
		var ehid = parts[5];                         // .../relatives_in_common/<otherehid>/
		var rows = new List<object>();
		foreach (var match in JArray.Parse(body))
		{
			// Each row pairs the id from the path with the listed profile_id. percent_shared is
			// null when ibd_proportion_2 is missing. Unlike the match list, an empty array still
			// returns a capture, with no rows.
			var id1 = match["profile_id"]?.ToString();
			rows.Add(new MeAnd23W_ICW { id1 = ehid, id2 = id1, percent_shared = (decimal?)match["ibd_proportion_2"] });
		}
		var profileRequest = new Dictionary<string, string> { ["psid"] = psid, ["ehid"] = ehid };
		return new ParsedCapture(Vendor, "ICW", rows, profileRequest);
	}

	// ---------------- shared segments — and the one-URL-two-rows pattern ----------------

	private ParsedCapture? ParseSegments(string url, string body)
	{
		var parts = Parts(url.Split('?')[0]);        // tolerate a trailing query string
		// Needs seven segments, as in .../p/<psid>/genetic_relationship/<ehid>/<other>/. The last
		// segment must exist but is not read.
		if (parts.Length < 7) return null;
		var psid = parts[3];
		var ehid = parts[5];                         // .../genetic_relationship/<ehid>/<someid>/
		var root = JObject.Parse(body);

		// A body without a chromosomes array yields null. Chromosomes whose matching_segments is
		// missing, not an array or empty add nothing.
		if (root["chromosomes"] is not JArray chromosomes) return null;
		// Computed once for all segment rows of this response.
		var createdDate = DateTime.Now.ToString("yyyy-MM-dd");
		var rows = new List<object>();
		foreach (var chromosome in chromosomes)
		{
			var chromoName = chromosome["name"]?.ToString() ?? string.Empty;
			if (chromosome["matching_segments"] is not JArray segmentList || segmentList.Count == 0) continue;

			foreach (var segment in segmentList)
			{
				// TWO rows, same URL, shareId and shareId1 swapped
				rows.Add(BuildSegment(psid, ehid, chromoName, segment, createdDate));
				// For N segments the capture holds 2N rows, so 3 segments give 6. Each id then
				// appears once as ShareID for every segment.
				rows.Add(BuildSegment(ehid, psid, chromoName, segment, createdDate));
			}
		}
		var profileRequest = new Dictionary<string, string> { ["psid"] = psid, ["ehid"] = ehid };
		return new ParsedCapture(Vendor, "Segments", rows, profileRequest);
	}

	/// <summary>
	/// Positions and cM stay as the token's text, or empty when missing. Full defaults to false
	/// when is_full_ibd is absent.
	/// </summary>
	private static MeAnd23W_FIANew BuildSegment(string shareId, string shareId1, string chromoName, JToken segment, string createdDate) =>
		new() {
			ShareID = shareId,
			ShareID1 = shareId1,
			Chromosome = chromoName,
			StartPoint = segment["start"]?.ToString() ?? string.Empty,
			EndPoint = segment["end"]?.ToString() ?? string.Empty,
			GeneticDistance = segment["seg_cm"]?.ToString() ?? string.Empty,
			Full = segment["is_full_ibd"]?.Value<bool>() ?? false,
			created_date = createdDate,
		};

	// ---------------- haplogroups ----------------

	private ParsedCapture? ParseHaplogroups(string url, string body)
	{
		// Elements are grouped by profile_id, with a missing one giving the empty key. Within a
		// group, each element with a haplogroup_id adds a per-entry row. The group's last mthaplo
		// and yhaplo values feed one HaplogroupUpdate.
		var parts = Parts(url);
		if (parts.Length < 4) return null;
		var psid = parts[3];
		var createdDate = DateTime.Now.ToString("yyyy-MM-dd");
		var rows = new List<object>();

		foreach (var group in JArray.Parse(body).GroupBy(item => item["profile_id"]?.ToString() ?? string.Empty))
		{
			string mtDna = string.Empty, yDna = string.Empty;
			foreach (var haplo in group)
			{
				var userID = haplo["name"]?.ToString() ?? string.Empty;
				var haploID = haplo["result"]?["haplogroup_id"]?.ToString() ?? string.Empty;
				if (string.IsNullOrEmpty(haploID)) continue;

				// Keep only the part after the last colon.
				var colon = haploID.LastIndexOf(':');
				// "a:b:H1" becomes "H1". An id without a colon is kept whole.
				var haplogroup = colon >= 0 ? haploID[(colon + 1)..] : haploID;

				// A name containing neither marker still gets a per-entry row but sets neither
				// value. A later entry of the same kind overwrites an earlier one.
				if (userID.Contains("mthaplo")) mtDna = haplogroup;
				else if (userID.Contains("yhaplo")) yDna = haplogroup;

				// Entries without a profile_id are walked but produce no row of either kind.
				if (!string.IsNullOrEmpty(group.Key))
					rows.Add(new MeAnd23W_Haplo { haplogroup_name = haplogroup, you_id = group.Key, user_id = userID, created_date = createdDate });
			}
			if ((mtDna.Length > 0 || yDna.Length > 0) && group.Key.Length > 0)
				rows.Add(new HaplogroupUpdate(psid, group.Key, mtDna, yDna));
		}

		// No rows at all, for example an empty array or only entries missing ids, gives null.
		if (rows.Count <= 0) return null;
		return new ParsedCapture(Vendor, "Haplogroup", rows, new Dictionary<string, string> { ["psid"] = psid });
	}

	// ---------------- family background (just the tree URL) ----------------

	private ParsedCapture? ParseFamilyBackground(string url, string body)
	{
		// Requires parts[4] to be "profile", as in .../p/<psid>/profile/<ehid>/..., so other
		// family_background paths give null.
		var parts = Parts(url);
		if (parts.Length < 6 || parts[4] != "profile") return null;
		var psid = parts[3];
		var ehid = parts[5];
		var root = JObject.Parse(body);
		var jToken = root["family_tree_url"];
		// family_tree_url is read as an object whose text field is the URL. A missing or null key,
		// or a missing text, gives an empty string and so no capture.
		var familyTreeUrl = jToken is null || jToken.Type == JTokenType.Null ? string.Empty : jToken["text"]?.ToString() ?? string.Empty;
		if (familyTreeUrl.Length <= 0) return null;
		return new ParsedCapture(Vendor, "FamilyBackground", [new FamilyTreeUrlUpdate(psid, ehid, familyTreeUrl)], new Dictionary<string, string> { ["psid"] = psid, ["ehid"] = ehid });
	}

	// ---------------- family tree ajax + annotations ----------------

	// family/tree/ajax/ — bare array of tree nodes, each with parent and
	// partner ID arrays.
	private ParsedCapture? ParseFamilyTree(string url, string body)
	{
		// Each array element is a tree node. Non-array JSON yields null, and each element is
		// counted and guarded like the match list.
		var parts = Parts(url);
		if (parts.Length < 4) return null;
		var psid = parts[3];
		if (JToken.Parse(body) is not JArray array) return null;
		var createdDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		var rows = new List<object>();
		foreach (var token in array)
		{
			try
			{
				RowDrops.Seen();
				// Tree nodes may lack first_name and last_name and carry one combined name, which
				// TreeNodeName splits.
				var (fname, lname) = TreeNodeName(token);
				var sex = token["sex"]?.ToString() ?? string.Empty;
				var relationship = token["relationship_id"]?.ToString() ?? string.Empty;
				// Only nodes marked exactly "F" are remapped, and only when a relationship is
				// present.
				if (sex == "F" && relationship.Length > 0) relationship = FixFemaleRelationship(relationship);

				var tree = new MeAnd23W_FamilyTree
				{
					psid = psid,
					node_id = token["id"]?.ToString() ?? string.Empty,
					annotation_id = token["annotation_id"]?.ToString(),
					sex = sex,
					first_name = fname,
					last_name = lname,
					relationship_id = relationship,
					profile_id = token["profile_id"]?.ToString(),
					verified = token["verified"]?.ToObject<bool>(),
					edited = token["edited"]?.ToObject<bool>(),
					added_by_user = token["added_by_user"]?.ToObject<bool>(),
					up = token["up"]?.ToObject<int>(),
					down = token["down"]?.ToObject<int>(),
					num_shared = token["num_shared"]?.ToObject<int>(),
					created_date = createdDate,
				};
				// ID arrays are stored comma-joined without spaces, so [12,34] gives "12,34". When
				// the key is absent or not an array, the column keeps its initial value.
				if (token["parent_ids"] is JArray parentIds) tree.parent_ids = string.Join(",", parentIds.Select(p => p.ToString()));
				if (token["partner_ids"] is JArray partnerIds) tree.partner_ids = string.Join(",", partnerIds.Select(p => p.ToString()));
				rows.Add(tree);
			}
			catch (Exception ex)
			{
				RowDrops.Dropped(ex);
			}
		}
		var profileRequest = new Dictionary<string, string> { ["psid"] = psid };
		// Both tree endpoints report under the same FamilyTreeKind, so their rows share one kind.
		return rows.Count > 0 ? new ParsedCapture(Vendor, FamilyTreeKind, rows, profileRequest) : null;
	}

	// family/tree/annotations/ — same node list, different shape: no
	// parent/partner ID arrays, separate names, plus married name and the
	// deceased / twin / adopted flags.
	private ParsedCapture? ParseFamilyTreeAnnotations(string url, string body)
	{
		// Here node_id comes from tree_node_id and annotation_id from the element's own id, the
		// opposite of ParseFamilyTree's source keys. profile_id is set to null explicitly.
		var parts = Parts(url);
		if (parts.Length < 4) return null;
		var psid = parts[3];
		if (JToken.Parse(body) is not JArray array) return null;
		var createdDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		var rows = new List<object>();
		foreach (var token in array)
		{
			try
			{
				RowDrops.Seen();
				var sex = token["sex"]?.ToString() ?? string.Empty;
				var relationship = token["relationship_id"]?.ToString() ?? string.Empty;
				if (sex == "F" && relationship.Length > 0) relationship = FixFemaleRelationship(relationship);

				rows.Add(new MeAnd23W_FamilyTree
				{
					psid = psid,
					node_id = token["tree_node_id"]?.ToString() ?? string.Empty,
					annotation_id = token["id"]?.ToString() ?? string.Empty,
					sex = sex,
					first_name = token["first_name"]?.ToString() ?? string.Empty,
					last_name = token["last_name"]?.ToString() ?? string.Empty,
					married_name = token["married_name"]?.ToString(),
					relationship_id = relationship,
					profile_id = null,
					deceased = token["deceased"]?.ToObject<bool>(),
					is_identical_twin = token["is_identical_twin"]?.ToObject<bool>(),
					is_adopted = token["is_adopted"]?.ToObject<bool>(),
					up = token["up"]?.ToObject<int>(),
					down = token["down"]?.ToObject<int>(),
					num_shared = token["num_shared"]?.ToObject<int>(),
					created_date = createdDate,
				});
			}
			catch (Exception ex)
			{
				RowDrops.Dropped(ex);
			}
		}
		var profileRequest = new Dictionary<string, string> { ["psid"] = psid };
		return rows.Count > 0 ? new ParsedCapture(Vendor, FamilyTreeKind, rows, profileRequest) : null;
	}

	// Family-tree node → (first, last): use the native first_name/last_name
	// when either is populated, otherwise split the first non-empty of the
	// combined name / display_name / full_name / label keys.
	private static (string First, string Last) TreeNodeName(JToken node)
	{
		// For example, name "A B C" gives ("A", "B C") and a single word gives (word, "").
		// Splitting on single spaces means a double space produces an empty part.
		var nativeFirst = node["first_name"]?.ToString() ?? string.Empty;
		var nativeLast = node["last_name"]?.ToString() ?? string.Empty;
		if (nativeFirst.Length > 0 || nativeLast.Length > 0) return (nativeFirst, nativeLast);

		foreach (var key in new[] { "name", "display_name", "full_name", "label" })
		{
			var combined = node[key]?.ToString() ?? string.Empty;
			if (combined.Length == 0) continue;
			var parts = combined.Split(' ');
			return parts.Length < 2
				? (combined, string.Empty)
				: (parts[0], string.Join(" ", parts.Skip(1)));
		}
		return (string.Empty, string.Empty);
	}

	// Fixed male → female relationship mapping for female tree nodes.
	private static string FixFemaleRelationship(string relationship) => relationship.ToLowerInvariant() switch
	{
		"brother" => "sister",
		"half_brother" => "half_sister",
		"father" => "mother",
		"son" => "daughter",
		"grandfather" => "grandmother",
		"grandson" => "granddaughter",
		"great_grandfather" => "great_grandmother",
		"great_grandson" => "great_granddaughter",
		"uncle" => "aunt",
		"nephew" => "niece",
		"great_uncle" => "great_aunt",
		"great_nephew" => "great_niece",
		"husband" => "wife",
		_ => relationship,
	};

	// ---------------- composition (ancestry composition) ----------------

	private ParsedCapture? ParseComposition(string url, string body)
	{
		// Each property of population_trees_by_threshold is a separate tree root. It is flattened
		// with the property name as threshold, so one population can appear once per threshold.
		// All rows travel together inside a single AncestryCompositionData.
		var parts = Parts(url.Split('?')[0]);
		if (parts.Length < 4) return null;
		var psid = parts[3];
		var root = JObject.Parse(body);

		if (root["population_trees_by_threshold"] is not JObject thresholds) return null;
		var createdDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		var summaries = new List<MeAnd23W_AncestryCompSummary>();
		var segments = new List<MeAnd23W_AncestryCompSegments>();

		foreach (var thresholdEntry in thresholds.Properties())
			FlattenAncestryCompTree(thresholdEntry.Value, thresholdEntry.Name, psid, null, createdDate, summaries, segments);

		// Thresholds that hold only null roots produce no rows and thus no capture.
		if (summaries.Count == 0 && segments.Count == 0) return null;
		return new ParsedCapture(Vendor, CompositionKind, [new AncestryCompositionData(psid, summaries, segments)], new Dictionary<string, string> { ["psid"] = psid });
	}

	/// <summary>
	/// Kind labels passed to ParsedCapture, next to the inline "Profile", "MatchList" and similar
	/// strings above.
	/// </summary>
	private const string CompositionKind = "Composition";
	private const string FamilyTreeKind = "FamilyTree";

	// Walks the population tree depth-first, adding one summary row per node
	// and one segment row per haplotype segment; children get the node's id
	// as their parent_id.
	private static void FlattenAncestryCompTree(JToken? node, string threshold, string psid, string? parentId, string createdDate,
		List<MeAnd23W_AncestryCompSummary> summaries, List<MeAnd23W_AncestryCompSegments> segments)
	{
		// A null child or threshold value ends that branch without adding any rows.
		if (node is null || node.Type == JTokenType.Null) return;

		// A missing id becomes an empty string, which is also what this node's children receive as
		// parent_id.
		var populationId = node["id"]?.ToString() ?? string.Empty;
		// Top-level nodes get an empty parent_id because parentId starts as null. totalProportion
		// is parsed as a number defaulting to 0, while the percent fields stay as text. is_trace
		// and is_broad become 1 only when true.
		var summary = new MeAnd23W_AncestryCompSummary
		{
			psid = psid,
			threshold = threshold,
			population_id = populationId,
			label = node["label"]?.ToString() ?? string.Empty,
			parent_id = parentId ?? string.Empty,
			totalPercent = node["totalPercent"]?.ToString() ?? string.Empty,
			totalProportion = node["totalProportion"]?.ToObject<double>() ?? 0,
			hap1Percent = node["hap1Percent"]?.ToString() ?? string.Empty,
			hap2Percent = node["hap2Percent"]?.ToString() ?? string.Empty,
			is_trace = (node["is_trace"]?.ToObject<bool>() == true) ? 1 : 0,
			is_broad = (node["is_broad"]?.ToObject<bool>() == true) ? 1 : 0,
			color = node["color"]?.ToString() ?? string.Empty,
			created_date = createdDate,
		};

		// Copies just the listed descriptive keys that are present and non-null, as compact JSON.
		// A node with none of them leaves metadata at its default.
		var metadata = new JObject();
		foreach (var key in new[] { "description", "demonym", "highlight_countries", "ibd_countries", "reference_ethnicities" })
		{
			var value = node[key];
			if (value is not null && value.Type != JTokenType.Null) metadata[key] = value;
		}
		if (metadata.HasValues) summary.metadata = metadata.ToString(Formatting.None);

		// The summary is added before children are visited, so each parent precedes its
		// descendants in the list.
		summaries.Add(summary);

		// hap1/hap2 segment lists — chromosome name → [[start, end], …]
		for (var haplotype = 1; haplotype <= 2; haplotype++)
		{
			// hap1 is read before hap2. A value like {"1": [[100, 200]]} gives one row: chromosome
			// "1", that haplotype, start 100, end 200. Entries that aren't arrays of at least two
			// numbers are skipped.
			if (node[$"hap{haplotype}"] is not JObject haps) continue;
			foreach (var chromEntry in haps.Properties())
			{
				if (chromEntry.Value is not JArray segs) continue;
				foreach (var seg in segs)
				{
					if (seg is not JArray pair || pair.Count < 2) continue;
					segments.Add(new MeAnd23W_AncestryCompSegments
					{
						psid = psid,
						threshold = threshold,
						population_id = populationId,
						chromosome = chromEntry.Name,
						haplotype = haplotype,
						start_bp = pair[0].ToObject<long>(),
						end_bp = pair[1].ToObject<long>(),
						created_date = createdDate,
					});
				}
			}
		}

		// Children recurse with this node's id as parentId and the same threshold, psid, timestamp
		// and output lists.
		if (node["children"] is JArray children)
			foreach (var child in children) FlattenAncestryCompTree(child, threshold, psid, populationId, createdDate, summaries, segments);
	}
}
