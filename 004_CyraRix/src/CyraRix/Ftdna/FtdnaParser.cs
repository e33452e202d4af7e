/*
 * Turns captured FamilyTreeDNA responses into database rows. Parse routes each response by its URL
 * to one handler, which returns a ParsedCapture with a row kind (Kits, MatchList, ICW, Segments or
 * Tree), the rows and a few captured key values, or null when nothing usable is found. The parser
 * keeps state between calls. A /header response, or an ekit query parameter on chromosome and
 * match-search URLs, sets the selected kit. Match, segment, matrix and in-common rows are
 * attributed to that kit. A matrix match list fills the name-to-eKit map that a later matrix grid
 * needs, so those responses yield rows only after their prerequisite has been seen; the two tree
 * handlers need no state.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyraRix.Ftdna;

public sealed class FtdnaParser : IVendorParser
{
	// A shared tree's page is this prefix followed by its tree id.
	public const string SharedViewPrefix = "https://tree.familytreedna.com/?sharedView=";

	/// <summary>
	/// Used as the vendor tag on every ParsedCapture this parser returns.
	/// </summary>
	public string Vendor => "FTDNA";

	public bool CanHandle(string url)
	{
		// The host is checked first, so the path tokens below are only tested on the vendor's own
		// URLs.
		if (!VendorHost.Is(url, "familytreedna.com"))
		{
			return false;
		}
		// These are plain substring tests anywhere in the URL, query string included, so a short
		// token such as "icw" accepts any URL on the host that contains those letters. Every URL
		// Parse routes to a handler passes this test.
		return IsHeader(url)
			|| url.Contains("/family-finder/matrix/get-matches")
			|| url.Contains("/family-finder/matrix/get-matrix-data")
			|| url.Contains("/get-matches-chromosome-segments")
			|| url.Contains("/chromosome-browser/search")
			|| url.Contains("compare-dna-init")
			|| url.Contains("shared-matches")
			|| url.Contains("icw")
			|| url.Contains("in-common")
			|| url.Contains("/familyfinder/matches/search")
			|| url.Contains("GetSharedDefaultPedigreeTree")
			|| url.Contains("/family-tree/getTreePeople");
	}

	/// <summary>
	/// When a URL contains several tokens, the order of these checks decides which handler wins.
	/// Exceptions from JToken.Parse on a malformed JSON body are not caught here, so they reach the
	/// caller.
	/// </summary>
	public ParsedCapture? Parse(CapturedResponse response)
	{
		// The matrix grid arrives as HTML, not JSON.
		string body = response.Body.TrimStart();
		// Tested before the JSON check because the grid body is HTML and would otherwise be
		// rejected.
		if (response.Url.Contains("/family-finder/matrix/get-matrix-data"))
		{
			return ParseMatrix(body);
		}
		// Empty bodies and bodies that do not start like a JSON object or array, such as HTML
		// error pages, return null before any JSON parsing is attempted.
		if (body.Length == 0 || (body[0] != '{' && body[0] != '['))
		{
			return null;
		}
		string requestUrl = response.Url;
		if (IsHeader(requestUrl))
		{
			return ParseHeader(body);
		}
		// The matrix list names its rows (match name + eKit). The grid only carries tooltip
		// names, so this is what lets those names be resolved to eKits.
		if (requestUrl.Contains("/family-finder/matrix/get-matches"))
		{
			// The list itself produces no rows; it only replaces the name map that the next grid
			// response resolves against.
			RememberMatrixPeople(body);
			return null;
		}
		if (requestUrl.Contains("/get-matches-chromosome-segments")
			|| requestUrl.Contains("/chromosome-browser/search")
			|| requestUrl.Contains("compare-dna-init"))
		{
			// The URL's ekit value replaces the selected kit for this response and for every later
			// one, until another header or ekit-bearing URL changes it.
			ExtractEkit(requestUrl);
			return ParseChromosome(body);
		}
		if (requestUrl.Contains("shared-matches") || requestUrl.Contains("icw") || requestUrl.Contains("in-common"))
		{
			return ParseIcw(requestUrl, body);
		}
		if (requestUrl.Contains("/familyfinder/matches/search"))
		{
			ExtractEkit(requestUrl);
			// The request body is passed along so that an in-common filter search can be
			// recognised and reported as ICW instead of MatchList.
			return ParseMatches(body, response.RequestBody);
		}
		// The shared pedigree tree: GetSharedDefaultPedigreeTree carries the whole tree (people names
		// + ancestry) and the root; getTreePeople carries the tree's people keyed by person id.
		if (requestUrl.Contains("GetSharedDefaultPedigreeTree"))
		{
			return ParsePedigreeTree(requestUrl, body);
		}
		if (requestUrl.Contains("/family-tree/getTreePeople"))
		{
			return ParseTreePeople(requestUrl, body);
		}
		return null;
	}

	// /header is fetched on every page load. kitEncrypted is the selected kit in the encrypted form the
	// match lists use, so it tells which kit the other responses belong to.
	private static bool IsHeader(string url) =>
		VendorHost.PathOf(url).Equals("/header", System.StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The selected kit is updated on every header, but a kit row is emitted only when the kit
	/// differs from the last one recorded. Headers for kits A, A, B, A produce rows for A, B and A,
	/// because only the most recent kit is remembered.
	/// </summary>
	private ParsedCapture? ParseHeader(string body)
	{
		// A non-object body, or a missing or empty kitEncrypted, returns null and leaves the
		// selected kit unchanged.
		if (!(JToken.Parse(body) is JObject header) ||
			(string?)header["kitEncrypted"] is not { Length: > 0 } encrypted)
		{
			return null;
		}
		selectedEkit = encrypted;
		if (encrypted == recordedKit)
		{
			return null;
		}
		recordedKit = encrypted;
		// A missing or blank kitName falls back to the encrypted kit id, so the row always has a
		// name.
		string name = ((string?)header["kitName"])?.Trim() is { Length: > 0 } kitName ? kitName : encrypted;
		var kit = new DNA_Kits
		{
			company = "FTDNA",
			guid = encrypted,
			id2 = (string?)header["kitNum"],
			id3 = encrypted,
			name = name,
			created_date = System.DateTime.Now.ToString("yyyy-MM-dd")
		};
		return new ParsedCapture(Vendor, "Kits", new[] { (object)kit }, new Dictionary<string, string>
		{
			["eKit1"] = encrypted
		});
	}

	// Collapses whitespace runs so names from the matrix list line up with the grid cells' tooltips.
	private static string PersonKey(string name) =>
		Regex.Replace(name, "\\s+", " ").Trim();

	// The matrix list gives each match's name and eKit. A name carried by two different eKits is
	// ambiguous and maps to null.
	private void RememberMatrixPeople(string body)
	{
		if (!(JToken.Parse(body)["matches"] is JArray matches))
		{
			return;
		}
		// Built in a temporary map first, so duplicates within this list are settled before the
		// shared map is touched.
		var byName = new Dictionary<string, string?>(System.StringComparer.Ordinal);
		foreach (JToken m in matches)
		{
			if ((string?)m["name"] is not { } name || (string?)m["ekit"] is not { Length: > 0 } ekit)
			{
				continue;
			}
			// Decoded and whitespace-collapsed the same way TooltipEkit treats grid tooltips, so
			// both sides produce identical keys.
			string key = PersonKey(System.Net.WebUtility.HtmlDecode(name));
			// Once a name is seen with two different eKits it stays null. For example, "Ann Lee"
			// with E1, then E1 again, keeps E1; a third entry with E2 sets null; a later E1 leaves
			// it null, because null differs from E1.
			byName[key] = byName.TryGetValue(key, out string? existing) && existing != ekit ? null : ekit;
		}
		// The map is replaced wholesale, so names from any earlier list are forgotten and only the
		// latest list resolves grid names.
		matrixPeople.Clear();
		foreach ((string key, string? ekit) in byName)
		{
			matrixPeople[key] = ekit;
		}
	}

	// Each grid cell's data-tooltip names a match; the names are resolved to eKits through the
	// remembered matrix list.
	private ParsedCapture? ParseMatrix(string html)
	{
		// Grid rows carry no kit of their own, so nothing is produced until a kit has been
		// selected.
		if (selectedEkit.Length == 0)
		{
			return null;
		}
		// Only literal "<tr>" tags without attributes and their "<td>" cells are picked up. Each
		// row becomes a list of pairs: the cell's attribute text and its inner HTML.
		var rowList = MatrixRow.Matches(html)
			.Select(row => MatrixCell.Matches(row.Groups[1].Value)
				.Select(c => (Attributes: c.Groups[1].Value, Value: c.Groups[2].Value))
				.ToList())
			.ToList();
		// The header row names the columns; without a further row there is nothing to read.
		if (rowList.Count < 2)
		{
			return null;
		}
		// The first row's first cell is a corner; every later header cell resolves to a column
		// eKit, or to null, by position.
		var columnKits = rowList[0].Skip(1).Select(c => TooltipEkit(c.Attributes)).ToList();
		string created = System.DateTime.Now.ToString("yyyy-MM-dd");
		var rows = new List<object>();
		// One batch never carries the same pair twice.
		var seenPairs = new HashSet<(string, string)>();
		foreach (List<(string Attributes, string Value)> row in rowList.Skip(1))
		{
			if (row.Count == 0)
			{
				continue;
			}
			// The first cell of each data row names the row's match through its tooltip.
			string? rowKit = TooltipEkit(row[0].Attributes);
			if (rowKit == null)
			{
				// The row's name did not resolve to exactly one eKit; every cell with a value is
				// counted as dropped.
				foreach ((string attributes, string value) in row.Skip(1))
				{
					if (CmValue.IsMatch(value))
					{
						RowDrops.Seen();
						RowDrops.Dropped(new System.InvalidOperationException(
							"Matrix name not matched to exactly one kit"));
					}
				}
				continue;
			}
			// Cell i pairs with columnKits[i - 1]; the loop stops at whichever of the row or the
			// header is shorter.
			for (int i = 1; i < row.Count && i - 1 < columnKits.Count; i++)
			{
				// CmValue needs a ">" before the number and a "<" after "cM", so the value must
				// sit inside an inner element. Cells without such a value are skipped without
				// being counted.
				System.Text.RegularExpressions.Match cm = CmValue.Match(row[i].Value);
				if (!cm.Success)
				{
					continue;
				}
				// Each cell with a cM value is counted as seen. It is then either dropped with a
				// reason, silently skipped for a zero or duplicate value, or turned into a row.
				RowDrops.Seen();
				string? columnKit = columnKits[i - 1];
				// An unresolved column and the diagonal cell, where a match meets itself, are both
				// counted as dropped.
				if (columnKit == null || columnKit == rowKit)
				{
					RowDrops.Dropped(new System.InvalidOperationException(
						"Matrix name not matched to exactly one kit"));
					continue;
				}
				// Parse cannot fail here because the regex group holds only digits with an
				// optional fraction; "<span>42.5 cM</span>" gives 42.5.
				decimal total = decimal.Parse(cm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
				// Pairs are ordered, so (A, B) and (B, A) from opposite sides of the grid are both
				// kept; only a repeat of the same ordered pair is skipped.
				if (total <= 0m || !seenPairs.Add((rowKit, columnKit)))
				{
					continue;
				}
				rows.Add(new FTDNA_ICW2
				{
					created_date = created,
					eKitKit = selectedEkit,
					eKitMatch1 = rowKit,
					eKitMatch2 = columnKit,
					sharedCentimorgans = total
				});
			}
		}
		if (rows.Count == 0)
		{
			return null;
		}
		return new ParsedCapture(Vendor, "ICW", rows, new Dictionary<string, string>
		{
			["eKit1"] = selectedEkit
		});
	}

	// A match search with commonFilterType 1 lists the matches in common with matchEKit; that eKit is
	// returned, otherwise null.
	private static string? InCommonWith(string? requestBody)
	{
		// A missing or empty request body means this is a plain match search.
		if (string.IsNullOrEmpty(requestBody))
		{
			return null;
		}
		try
		{
			// For a body such as {"searchRequest":{"commonFilterType":1,"matchEKit":"X"}}, the
			// result is "X". Any other filter type, or a missing or empty matchEKit, gives null.
			JToken? search = JToken.Parse(requestBody)["searchRequest"];
			return (int?)search?["commonFilterType"] == 1 &&
				   (string?)search!["matchEKit"] is { Length: > 0 } target
				? target
				: null;
		}
		catch (JsonException)
		{
			// A request body that is not JSON is treated as a plain search instead of failing the
			// whole response.
			return null;
		}
	}

	// Responses are either a bare array or wrap it: { matches: [...], totalCount }.
	private static JArray? MatchesArray(string body)
	{
		JToken root = JToken.Parse(body);
		// A bare array is used as is. Otherwise the "matches" property is used, and null results
		// when it is absent or not an array.
		return root as JArray ?? root["matches"] as JArray;
	}

	private ParsedCapture? ParseMatches(string body, string? requestBody = null)
	{
		// Rows are stored under the selected kit, so a search seen before any header or ekit URL
		// yields nothing.
		if (selectedEkit.Length == 0)
		{
			// Without an eKit1 the matches cannot be attributed.
			return null;
		}
		if (MatchesArray(body) is not { } matches)
		{
			return null;
		}
		var rows = new List<object>();
		foreach (JToken result in matches)
		{
			try
			{
				// Counted before building, so an element that BuildMatch rejects with null counts
				// as seen but not as dropped.
				RowDrops.Seen();
				DatabaseCore.FTDNA_Matches2? match = BuildMatch(result);
				if (match != null)
				{
					rows.Add(match);
				}
			}
			catch (System.Exception ex)
			{
				// A row that fails to build is dropped and counted; the rest of the batch still saves.
				RowDrops.Dropped(ex);
			}
		}
		if (rows.Count == 0)
		{
			return null;
		}
		// Added only after at least one match row exists, so a batch never holds the kit row
		// alone. The eKit doubles as the kit's name.
		rows.Add(new KitWithFallbackName(new DatabaseCore.DNA_Kits
		{
			company = "FTDNA",
			guid = selectedEkit,
			id3 = selectedEkit,
			name = selectedEkit
		}));
		var captured = new Dictionary<string, string>
		{
			["eKit1"] = selectedEkit
		};
		// The body is parsed again to read totalCount. Only an object root can supply it, so a
		// bare-array response has no totalAvailable.
		if ((int?)MatchesRoot(body)?["totalCount"] is int total)
		{
			captured["totalAvailable"] = total.ToString();
		}
		// With commonWith C and matches M1, M2 and C, the added pairs are (C, M1), (M1, C), (C,
		// M2) and (M2, C); C is not paired with itself.
		if (InCommonWith(requestBody) is { } commonWith)
		{
			// Every listed match shares with commonWith; each pair is recorded in both directions.
			string created = System.DateTime.Now.ToString("yyyy-MM-dd");
			// ToList takes a snapshot because rows is appended to inside the loop, and enumerating
			// the live list while adding to it would throw.
			foreach (DatabaseCore.FTDNA_Matches2 match in rows.OfType<DatabaseCore.FTDNA_Matches2>().ToList())
			{
				if (!string.IsNullOrEmpty(match.eKit2) && match.eKit2 != commonWith)
				{
					rows.Add(new FTDNA_ICW2
					{
						created_date = created,
						eKitKit = selectedEkit,
						eKitMatch1 = commonWith,
						eKitMatch2 = match.eKit2
					});
					rows.Add(new FTDNA_ICW2
					{
						created_date = created,
						eKitKit = selectedEkit,
						eKitMatch1 = match.eKit2,
						eKitMatch2 = commonWith
					});
				}
			}
			// In-common batches are reported as ICW with both ends captured; the match rows still
			// travel in the same batch.
			captured["eKitMatch1"] = commonWith;
			return new ParsedCapture(Vendor, "ICW", rows, captured);
		}
		return new ParsedCapture(Vendor, "MatchList", rows, captured);
	}

	private static JObject? MatchesRoot(string body) => JToken.Parse(body) as JObject;

	private DatabaseCore.FTDNA_Matches2? BuildMatch(JToken result)
	{
		string created = System.DateTime.Now.ToString("yyyy-MM-dd");
		// A missing familyTreeType defaults to 2, so HasFamilyTree is "true" only when the value
		// is exactly 1.
		int familyTreeType = (int?)result["familyTreeType"] ?? 2;
		// sharedDna is read as text with invariant number rules, which accept thousands
		// separators: "1,234.5" gives 1234.5.
		if (!decimal.TryParse((string?)result["sharedDna"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal totalCm) ||
			result["eKit"] is not { } eKit || (string?)eKit is not { Length: > 0 })
		{
			// Without a measured shared cM and a match eKit there is no comparison at all.
			return null;
		}
		// A missing or unparsable longestBlock leaves longest at 0 instead of rejecting the match.
		decimal.TryParse((string?)result["longestBlock"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal longest);
		string sharedTreeUrl = (string?)result["sharedTreeUrl"] ?? string.Empty;
		string mhTreeUrl = (string?)result["mhTreeUrl"] ?? string.Empty;
		return new DatabaseCore.FTDNA_Matches2
		{
			eKit1 = selectedEkit,
			eKit2 = (string?)eKit ?? string.Empty,
			Name = (string?)result["name"] ?? string.Empty,
			MatchPersonName = string.Empty,
			Prefix = string.Empty,
			FirstName = (string?)result["firstName"] ?? string.Empty,
			MiddleName = (string?)result["middleName"] ?? string.Empty,
			LastName = (string?)result["lastName"] ?? string.Empty,
			Suffix = string.Empty,
			Email = (string?)result["email"] ?? string.Empty,
			HasFamilyTree = familyTreeType == 1 ? "true" : "false",
			ThirdParty = "false",
			Note = (string?)result["note"] ?? string.Empty,
			Female = (bool?)result["isFemale"] ?? false ? "true" : "false",
			contactId = string.Empty,
			AboutMe = string.Empty,
			PaternalAncestorName = (string?)result["paternalAncestorName"] ?? string.Empty,
			MaternalAncestorName = (string?)result["maternalAncestorName"] ?? string.Empty,
			strRbdate = (string?)result["matchDate"] ?? string.Empty,
			Relationship = string.Empty,
			strRelationshipRange = (string?)result["relationshipRange"] ?? string.Empty,
			strSuggestedRelationship = (string?)result["familyTreeRelationshipName"] ?? string.Empty,
			strRelationshipName = string.Empty,
			totalCM = totalCm.ToString(CultureInfo.InvariantCulture),
			totalCMf = totalCm,
			userSurnames = JoinSurnames(result["surnames"]),
			longestCentimorgans = longest.ToString(CultureInfo.InvariantCulture),
			longestCentimorgansf = longest,
			ydnaMarkers = string.Empty,
			mtDNAMarkers = string.Empty,
			yHaplo = (string?)result["yDnaHaplogroup"] ?? string.Empty,
			mtHaplo = (string?)result["mtDnaHaplogroup"] ?? string.Empty,
			isxMatch = (bool?)result["isXMatch"] ?? false ? "true" : "false",
			ffBack = "false",
			bucketType = (string?)result["bucketType"] ?? string.Empty,
			nRownum = string.Empty,
			familyTreeUrl = string.IsNullOrWhiteSpace(sharedTreeUrl) ? mhTreeUrl : sharedTreeUrl,
			wikiTreeUrl = (string?)result["wikiTreeUrl"] ?? string.Empty,
			mhTreeUrl = mhTreeUrl,
			familySearchUrl = string.Empty,
			created_date = created
		};
	}

	/// <summary>
	/// Object elements contribute their "surname"; any other element contributes its text, and
	/// empty strings are dropped. [{"surname":"Smith"},"Jones",{"surname":""}] gives "Smith /
	/// Jones".
	/// </summary>
	private static string JoinSurnames(JToken? surnames) =>
		surnames is JArray joined
			? string.Join(" / ", joined.Select(t => (string?)(t as JObject)?["surname"] ?? t.ToString()).Where(s => s.Length > 0))
			: string.Empty;

	private ParsedCapture? ParseChromosome(string body)
	{
		JToken root = JToken.Parse(body);
		if (selectedEkit.Length == 0)
		{
			return null;
		}
		// Only a bare array of segments is accepted; a wrapped object yields null.
		if (root is not JArray segments)
		{
			return null;
		}
		string created = System.DateTime.Now.ToString("yyyy-MM-dd");
		var rows = new List<object>();
		foreach (JToken segment in segments)
		{
			// Each field is read as text. A missing or unparsable value leaves 0, because TryParse
			// sets its output to zero on failure.
			_ = int.TryParse((string?)segment["chromosome"] ?? "0", out int chr);
			_ = int.TryParse((string?)segment["startPosition"] ?? "0", out int start);
			_ = int.TryParse((string?)segment["endPosition"] ?? "0", out int end);
			_ = int.TryParse((string?)segment["numberOfSnps"] ?? "0", out int snps);
			_ = decimal.TryParse((string?)segment["centimorgans"] ?? "0", NumberStyles.Number, CultureInfo.InvariantCulture, out decimal cm);
			// Segments without an eKit are skipped. Every other segment becomes a row, with no
			// de-duplication.
			if ((string?)segment["eKit"] is { Length: > 0 } segmentEkit)
			{
				rows.Add(new FTDNA_Chromo2
				{
					eKit1 = selectedEkit,
					eKit2 = (string?)segment["eKit"] ?? string.Empty,
					chromosome = chr,
					p1 = start,
					p2 = end,
					snpsI = snps,
					cmfloat = cm,
					created_date = created
				});
			}
		}
		if (rows.Count == 0)
		{
			return null;
		}
		return new ParsedCapture(Vendor, "Segments", rows, new Dictionary<string, string>
		{
			["eKit1"] = selectedEkit
		});
	}

	private ParsedCapture? ParseIcw(string url, string body)
	{
		if (MatchesArray(body) is not { } matches)
		{
			return null;
		}
		string created = System.DateTime.Now.ToString("yyyy-MM-dd");
		// QueryParam ignores case, so "ekit" also matches "eKit"; "matchEkit" is tried only when
		// no ekit parameter exists. Here the parameter names the match, and the selected kit is
		// not changed.
		string matchEkit = QueryParam(url, "ekit") ?? QueryParam(url, "matchEkit") ?? string.Empty;
		if (selectedEkit.Length == 0 || matchEkit.Length == 0)
		{
			// Without both ends of the pair the rows cannot be attributed.
			return null;
		}
		var rows = new List<object>();
		foreach (JToken result in matches)
		{
			string sharedWith = (string?)result["eKit"] ?? string.Empty;
			if (sharedWith.Length != 0)
			{
				// "Shared with both": each match shares with the tested kit AND with the matching kit.
				rows.Add(new FTDNA_ICW2
				{
					created_date = created,
					eKitKit = selectedEkit,
					eKitMatch1 = matchEkit,
					eKitMatch2 = sharedWith
				});
				// Each pair is stored in both directions, with no cM value and no de-duplication,
				// unlike matrix rows.
				rows.Add(new FTDNA_ICW2
				{
					created_date = created,
					eKitKit = selectedEkit,
					eKitMatch1 = sharedWith,
					eKitMatch2 = matchEkit
				});
			}
		}
		if (rows.Count == 0)
		{
			return null;
		}
		// This batch captures the match's eKit but not eKit1.
		return new ParsedCapture(Vendor, "ICW", rows, new Dictionary<string, string>
		{
			["matchEkit"] = matchEkit
		});
	}

	private ParsedCapture? ParseTreePeople(string url, string body)
	{
		// Only a bare array is accepted; elements that are not objects are skipped.
		if (!(JToken.Parse(body) is JArray people))
		{
			return null;
		}
		string created = System.DateTime.Now.ToString("yyyy-MM-dd");
		string treeKitNum = QueryParam(url, "treeKitNum") ?? string.Empty;
		var rows = new List<object>();
		foreach (JToken t in people)
		{
			if (!(t is JObject p))
			{
				continue;
			}
			// "person" carries the details of whoever the node represents.
			var person = p["person"] as JObject;
			rows.Add(new FTDNA_Tree
			{
				treeId = (string?)p["id"] ?? string.Empty,
				personKitNum = treeKitNum,
				personKitNumDirty = (string?)p["personKitNumDirty"] ?? string.Empty,
				contactId = (string?)p["contactId"] ?? string.Empty,
				person_prefix = (string?)person?["prefix"] ?? string.Empty,
				person_firstName = (string?)person?["firstName"] ?? string.Empty,
				person_middleName = (string?)person?["middleName"] ?? string.Empty,
				person_lastName = (string?)person?["lastName"] ?? string.Empty,
				person_suffix = (string?)person?["suffix"] ?? string.Empty,
				person_gender = (string?)person?["gender"] ?? string.Empty,
				person_birthDay = (string?)person?["birthDay"] ?? string.Empty,
				person_birthMonth = (string?)person?["birthMonth"] ?? string.Empty,
				person_birthYear = (string?)person?["birthYear"] ?? string.Empty,
				person_birthPlace = (string?)person?["birthPlace"] ?? string.Empty,
				person_living = (string?)person?["living"] ?? string.Empty,
				person_deathDay = (string?)person?["deathDay"] ?? string.Empty,
				person_deathMonth = (string?)person?["deathMonth"] ?? string.Empty,
				person_deathYear = (string?)person?["deathYear"] ?? string.Empty,
				person_deathPlace = (string?)person?["deathPlace"] ?? string.Empty,
				person_email = (string?)person?["email"] ?? string.Empty,
				person_location = (string?)person?["location"] ?? string.Empty,
				person_story = (string?)person?["story"] ?? string.Empty,
				person_pictureUrl = (string?)person?["pictureUrl"] ?? string.Empty,
				person_newPictureId = (string?)person?["newPictureId"] ?? string.Empty,
				person_pictureCropX = (string?)person?["pictureCropX"] ?? string.Empty,
				person_pictureCropY = (string?)person?["pictureCropY"] ?? string.Empty,
				person_pictureCropW = (string?)person?["pictureCropW"] ?? string.Empty,
				person_pictureCropH = (string?)person?["pictureCropH"] ?? string.Empty,
				person_hasSurnamesChanged = (string?)person?["hasSurnamesChanged"] ?? string.Empty,
				person_surnames = (string?)person?["surnames"] ?? string.Empty,
				paternalAncestor = (string?)p["paternalAncestorName"] ?? string.Empty,
				maternalAncestor = (string?)p["maternalAncestorName"] ?? string.Empty,
				imageFile = (string?)p["imageFile"] ?? string.Empty,
				notes = (string?)p["notes"] ?? string.Empty,
				motherId = (string?)p["motherId"] ?? string.Empty,
				fatherId = (string?)p["fatherId"] ?? string.Empty,
				spouseId = (string?)p["spouseId"] ?? string.Empty,
				generation = (string?)p["generation"] ?? string.Empty,
				dependsOnId = (string?)p["dependsOnId"] ?? string.Empty,
				isTreeOwner = (string?)p["isTreeOwner"] ?? string.Empty,
				isFamilyPedigree = (string?)p["isFamilyPedigree"] ?? string.Empty,
				yHaploGroup = (string?)p["yHaploGroup"] ?? string.Empty,
				mtHaploGroup = (string?)p["mtHaploGroup"] ?? string.Empty,
				hasFamilyFinder = (string?)p["hasFamilyFinder"] ?? string.Empty,
				isFamilyFinderMatch = (string?)p["isFamilyFinderMatch"] ?? string.Empty,
				hasYTest = (string?)p["hasYTest"] ?? string.Empty,
				isyTestMatch = (string?)p["isyTestMatch"] ?? string.Empty,
				duplicateOfId = (string?)p["duplicateOfId"] ?? string.Empty,
				yTestName = (string?)p["yTestName"] ?? string.Empty,
				hasMtTest = (string?)p["hasMtTest"] ?? string.Empty,
				isMtTestMatch = (string?)p["isMtTestMatch"] ?? string.Empty,
				mtMatchTest = (string?)p["mtMatchTest"] ?? string.Empty,
				isMatch = (string?)p["isMatch"] ?? string.Empty,
				isLinked = (string?)p["isLinked"] ?? string.Empty,
				privacyLevel = (string?)p["privacyLevel"] ?? string.Empty,
				isInspectable = (string?)p["isInspectable"] ?? string.Empty,
				sendLinkNotification = (string?)p["sendLinkNotification"] ?? string.Empty,
				created_date = created
			});
		}
		if (rows.Count == 0)
		{
			return null;
		}
		var captured = new Dictionary<string, string>();
		// The tree kit number is captured only when the URL carries one.
		if (!string.IsNullOrEmpty(treeKitNum))
		{
			captured["treeKitNum"] = treeKitNum;
		}
		return new ParsedCapture(Vendor, "Tree", rows, captured);
	}

	// The shared pedigree tree has the whole structure in one document (GetSharedDefaultPedigreeTree):
	// "individuals" carries the people and their vital events; "families" carries husband/wife ->
	// children links, which is how parents are recorded. Its "rootId" is the tree's root person.
	private ParsedCapture? ParsePedigreeTree(string url, string body)
	{
		if (!(JToken.Parse(body) is JObject tree) || !(tree["individuals"] is JArray individuals))
		{
			return null;
		}
		// The tree id comes only from the URL; without it the tree cannot be keyed and nothing is
		// returned.
		string treeId = QueryParam(url, "treeId") ?? string.Empty;
		if (treeId.Length == 0)
		{
			return null;
		}
		string created = System.DateTime.Now.ToString("yyyy-MM-dd");
		string rootId = (string?)tree["rootId"] ?? string.Empty;
		// Parent links come from the FAMILIES relation (children list), reversed onto each child:
		// a child points at the family's husband as father and at its wife as mother.
		var fatherBy = new Dictionary<string, string>();
		var motherBy = new Dictionary<string, string>();
		// Given a family with husband "a_1", wife "a_2" and children [{"individualId":"c3"}],
		// fatherBy["c3"] is "a1" and motherBy["c3"] is "a2". Only husband and wife ids are
		// stripped of underscores; child ids and person ids are used as given. When a child
		// appears in several families, the last family wins.
		if (tree["families"] is JArray families)
		{
			foreach (JToken t in families)
			{
				if (!(t is JObject family)
					|| !(family["children"] is JArray children))
				{
					continue;
				}
				string husband = CleanPedigreeId((string?)family["husband"]);
				string wife = CleanPedigreeId((string?)family["wife"]);
				foreach (JToken c in children)
				{
					string childId = (string?)(c as JObject)?["individualId"] ?? string.Empty;
					if (childId.Length > 0)
					{
						if (husband.Length > 0)
						{
							fatherBy[childId] = husband;
						}
						if (wife.Length > 0)
						{
							motherBy[childId] = wife;
						}
					}
				}
			}
		}
		// First row is the tree-level Tree metadata.
		var rows = new List<object>
		{
			new DatabaseCore.DGTree {
				// The share URL is built from the fixed prefix and the tree id; basePersonId may
				// be empty when rootId is absent.
				treeid = treeId,
				treeurl = SharedViewPrefix + treeId,
				basePersonId = rootId,
				source = "FTDNA",
				name = string.Empty,
				matchID = string.Empty,
				CreateDate = System.DateTime.Now,
				UpdateDate = System.DateTime.Now
			}
		};
		// "individuals" may repeat people; one row per individualId.
		var seen = new HashSet<string>();
		// The first occurrence of each individualId wins; entries with no id are skipped.
		foreach (JToken t in individuals)
		{
			if (!(t is JObject p))
			{
				continue;
			}
			string personId = (string?)p["individualId"] ?? string.Empty;
			if (personId.Length == 0 || !seen.Add(personId))
			{
				continue;
			}
			JToken? sex = p["sex"];
			// Sex is honoured only when it is a JSON integer: 0 gives "M" and 1 gives "F". Any
			// other value, including the string "0", gives "U".
			int? genderCode = sex != null && sex.Type == JTokenType.Integer ? (int?)p["sex"] : null;
			rows.Add(new DatabaseCore.DGIndividual
			{
				source = "FTDNA",
				matchid = (string?)p["encryptedKitNumber"] ?? string.Empty,
				surname = (string?)(p["name"] as JObject)?["lastName"] ?? string.Empty,
				given = (string?)(p["name"] as JObject)?["firstName"] ?? string.Empty,
				birthdate = (string?)((p["birthEvent"] as JObject)?["date"] as JObject)?["displayText"] ?? string.Empty,
				birthplace = (string?)(p["birthEvent"] as JObject)?["placeSummaryLong"] ?? string.Empty,
				deathdate = (string?)((p["deathEvent"] as JObject)?["date"] as JObject)?["displayText"] ?? string.Empty,
				deathplace = (string?)(p["deathEvent"] as JObject)?["placeSummaryLong"] ?? string.Empty,
				personId = personId,
				sex = (genderCode == 0 ? "M" : genderCode == 1 ? "F" : "U"),
				fatherId = fatherBy.GetValueOrDefault(personId, string.Empty),
				motherId = motherBy.GetValueOrDefault(personId, string.Empty),
				created_date = created
			});
		}
		// Only the tree metadata row means no individual was found, so nothing is returned.
		if (rows.Count == 1)
		{
			return null;
		}
		var captured = new Dictionary<string, string>
		{
			["treeId"] = treeId
		};
		if (!string.IsNullOrEmpty(rootId))
		{
			captured["rootId"] = rootId;
		}
		return new ParsedCapture(Vendor, "Tree", rows, captured);
	}

	// Strips underscores from a family member's id; blank ids become empty.
	private static string CleanPedigreeId(string? id) =>
		!string.IsNullOrWhiteSpace(id) ? id.Replace("_", "") : string.Empty;

	/// <summary>
	/// Only a non-empty ekit replaces the selected kit, and the new value persists for later
	/// responses.
	/// </summary>
	private void ExtractEkit(string url)
	{
		if (QueryParam(url, "ekit") is { Length: > 0 } eKit)
		{
			selectedEkit = eKit;
		}
	}

	/// <summary>
	/// The first key that matches, ignoring case, wins. Pairs without "=" or with an empty key are
	/// skipped. Values are percent-decoded, so "?treeId=ab%20c&amp;x=1" gives "ab c" for treeId; a
	/// "+" is left as it is.
	/// </summary>
	private static string? QueryParam(string url, string key)
	{
		int q = url.IndexOf('?');
		if (q < 0)
		{
			return null;
		}
		foreach (string pair in url.Substring(q + 1).Split('&'))
		{
			int eq = pair.IndexOf('=');
			if (eq > 0 && string.Equals(pair.Substring(0, eq), key, System.StringComparison.OrdinalIgnoreCase))
			{
				return System.Uri.UnescapeDataString(pair.Substring(eq + 1));
			}
		}
		return null;
	}

	/// <summary>
	/// Empty until a header or an ekit-bearing URL is seen; the matrix, match, segment and
	/// in-common handlers return null while it is empty.
	/// </summary>
	private string selectedEkit = string.Empty;
	// The kit last reported from a header, so a repeated header yields no new kit row.
	private string recordedKit = string.Empty;
	// Match names from the matrix list mapped to their eKits; null where a name belongs to more
	// than one eKit, so a shared name is never guessed.
	private readonly Dictionary<string, string?> matrixPeople = new(System.StringComparer.Ordinal);

	/// <summary>
	/// The lazy match with Singleline lets a row span lines and end at the first closing tag.
	/// </summary>
	private static readonly Regex MatrixRow = new(
		@"<tr>(.*?)</tr>",
		RegexOptions.Singleline);
	private static readonly Regex MatrixCell = new(
		@"<td([^>]*)>(.*?)</td>",
		RegexOptions.Singleline);
	/// <summary>
	/// Takes the first double-quoted data-tooltip in a cell's attribute text.
	/// </summary>
	private static readonly Regex Tooltip = new(
		@"data-tooltip=""([^""]*)""");
	// The cell content ends in a literal cM unit.
	private static readonly Regex CmValue = new(
		@">\s*([0-9]+(?:\.[0-9]+)?)\s*cM\s*<");

	/// <summary>
	/// Returns null when the cell has no tooltip, when the name is not in the latest matrix list,
	/// or when the name belongs to more than one eKit.
	/// </summary>
	private string? TooltipEkit(string attributes) =>
		Tooltip.Match(attributes) is { Success: true } t &&
		matrixPeople.TryGetValue(PersonKey(System.Net.WebUtility.HtmlDecode(t.Groups[1].Value)), out string? ekit)
			? ekit
			: null;
}
