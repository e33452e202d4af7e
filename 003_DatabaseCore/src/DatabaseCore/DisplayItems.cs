/*
 * Plain data holders that carry query rows to a display layer, with read-only properties that turn
 * those rows into ready-to-show text. Most classes are only settable properties. The formatting
 * lives mainly in PersonListItem, which builds column text from raw dates, places, source codes
 * and kit-match fields, and in WikiTreeMappingDisplayItem, which builds a years span and a
 * candidate line. Each computed property reads only its own instance's fields, so once the
 * settable properties are filled they can be read in any order.
 */
using System;
using System.Collections.Generic;

namespace DatabaseCore
{
    /// <summary>
	/// Lightweight object to return the results from GetPossibleRelationships
	/// </summary>
	public class RelationshipDisplayItem
    {
        public string RelationshipGuid { get; set; } = string.Empty;
        public string PersonGuid { get; set; } = string.Empty;
        public string RelatedPersonGuid { get; set; } = string.Empty;
        public string RelationType { get; set; } = string.Empty;
        public string RelatedPersonName { get; set; } = string.Empty;
        public string EffectiveRelationType { get; set; } = string.Empty;
        public int Confidence { get; set; }
        public string ConfidenceLabel { get; set; }
        public bool DnaConfirmed { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Uses EffectiveRelationType rather than RelationType; for example, name "Ann", effective
        /// type "Sibling" and confidence 80 give "Ann (Sibling, 80%)".
        /// </summary>
        public string Display => $"{RelatedPersonName} ({EffectiveRelationType}, {Confidence}%)";
        /// <summary>
        /// The "DNA" tag is appended only when DnaConfirmed is true, so 90 with confirmation reads
        /// "90% DNA" and without it reads "90%".
        /// </summary>
        public string ConfidenceBadge => DnaConfirmed ? $"{Confidence}% DNA" : $"{Confidence}%";
    }

    /// <summary>
	/// Lightweight object to return the results from GetMergeCandidateSummary
	/// </summary>
	public class MergeCandidateItem
    {
        public string PersonGuid { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public string WikiTreeId { get; set; }
        public int KitCount { get; set; }
        public int MatchCount { get; set; }
        public int RelationshipCount { get; set; }
        public int MatchScore { get; set; }

        /// <summary>
        /// Counts are printed as-is with fixed "(s)"/"(es)" suffixes, so a single kit still shows
        /// as "1 kit(s)".
        /// </summary>
        public string Summary => $"{KitCount} kit(s), {MatchCount} match(es), {RelationshipCount} rel(s)";
        public string ScoreDisplay => $"{MatchScore}% match";
    }

    public class DuplicateGroup
    {
        public string NormalizedName { get; set; } = string.Empty;
        public int Count { get; set; }
        public string PersonGuids { get; set; } = string.Empty;
    }

    public class AnchorMatchSummary
    {
        public string MatchGuid { get; set; } = string.Empty;
        public string TreeHash { get; set; }
        public DateTime ComputeDate { get; set; }
        public int AnchorCount { get; set; }
    }

    public class PersonParentRelative
    {
        public string ChildPersonGuid { get; set; } = string.Empty;
        public string RelationType { get; set; } = string.Empty;
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
    }

    /// <summary>
    /// Lightweight object to return the results from GetPersonList
    /// </summary>
    public class PersonListItem
    {
        public string PersonGuid { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string WikiTreeId { get; set; }
        public string Notes { get; set; }
        public string Gender { get; set; }
        public string Source { get; set; }
        public DateTime UpdatedDate { get; set; }
        public int KitCount { get; set; }
        public int MatchCount { get; set; }
        public string Companies { get; set; }
        public string MatchCompanies { get; set; }
        public string BirthDate { get; set; }
        public string BirthPlace { get; set; }
        public string DeathDate { get; set; }
        public string DeathPlace { get; set; }

        /// <summary>
        /// The default DateTime value is treated as "not set" and shows as empty instead of year
        /// one. Any other value is formatted as hyphen-separated year, month and day with no time
        /// part.
        /// </summary>
        public string UpdatedDateDisplay => UpdatedDate == default(DateTime) ? string.Empty : UpdatedDate.ToString("yyyy-MM-dd");

        public string ManagedBy { get; set; }
        public int MatchedKitCount { get; set; }
        public string BestKit { get; set; }
        public double? BestCm { get; set; }

        // Strongest kit this person matches, with a count of further matched kits.
        public string MatchOfDisplay
        {
            get
            {
                // Both conditions are checked, so a nonzero count without a kit name still yields
                // empty text rather than a dangling " cM with ".
                if (MatchedKitCount == 0 || string.IsNullOrEmpty(BestKit))
                {
                    return string.Empty;
                }

                // A null BestCm becomes 0. The "#,0.#" format adds group separators and keeps at
                // most one decimal, so 1234.56 renders as "1,234.6" under the current culture's
                // separators.
                string best = BestCm.GetValueOrDefault().ToString("#,0.#") + " cM with " + BestKit;
                // The count includes the best kit itself, so MatchedKitCount 3 gives "... (+2
                // more)", while 1 or less shows only the best kit.
                return MatchedKitCount <= 1 ? best : $"{best} (+{MatchedKitCount - 1} more)";
            }
        }

        // Back End column: kits under this person and their companies.
        public string KitSummary => KitCount == 0 ? "No kits" : $"{KitCount} kit(s): {Companies ?? ""}";

        // Back End column: match volume.
        public string MatchSummary => MatchCount == 0 ? "—" : $"{MatchCount:N0}";

        // Born/Died columns: date and place joined, empty when unset.
        public string BornDisplay => JoinDatePlace(BirthDate, BirthPlace);
        public string DeathDisplay => JoinDatePlace(DeathDate, DeathPlace);

        private static string JoinDatePlace(string date, string place)
        {
            // Null inputs are treated as empty and both parts are trimmed before use. The result
            // is the place alone when there is no date, the date alone when there is no place, and
            // "date · place" when both exist.
            string d = (date ?? string.Empty).Trim();
            string p = (place ?? string.Empty).Trim();
            if (d.Length == 0)
            {
                return p;
            }

            return p.Length == 0 ? d : d + " · " + p;
        }

        // Where column: raw origin (user, ancestry_tree, ftdna_tree, wikitree, auto_match).
        public string SourceDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Source))
                {
                    return string.Empty;
                }

                // Matching ignores case and surrounding whitespace. Unknown codes fall back to the
                // untrimmed original Source. A value carrying a ":detail" suffix matches no key
                // here and is returned whole, unlike SourceWhere.
                return Source.Trim().ToLowerInvariant() switch
                {
                    "user" => "User",
                    "kit_import" => "Kit owner",
                    "ancestry_tree" => "Ancestry tree",
                    "ftdna_tree" => "FTDNA tree",
                    "gedcom" => "GEDCOM",
                    "wikitree" => "WikiTree",
                    "auto_match" => "Auto",
                    _ => Source,
                };
            }
        }

        // Where column: plain source label ("FTDNA tree: Pri1.ged" → "FTDNA tree"). The ":name" suffix on the
        // Source column is an authored detail shown on hover, not in the grid.
        public string SourceWhere
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Source))
                {
                    return string.Empty;
                }

                // Only the text before the first colon is kept, so "ftdna_tree:Pri1.ged" becomes
                // "ftdna_tree" and then maps to "FTDNA".
                string text = Source.Trim();
                int colon = text.IndexOf(':');
                if (colon >= 0)
                {
                    text = text.Substring(0, colon);
                }

                // An unrecognized prefix is returned in its original case, after trimming and
                // colon cutting.
                return text.ToLowerInvariant() switch
                {
                    "user" => "User",
                    "kit_import" => "Kit owner",
                    "ancestry_tree" => "Ancestry",
                    "ftdna_tree" => "FTDNA",
                    "gedmatch_tree" => "GEDmatch",
                    "gedcom" => "GEDCOM",
                    "wikitree" => "WikiTree",
                    "auto_match" => "Match",
                    _ => text,
                };
            }
        }

        // The ":name" suffix off the Source column ("FTDNA tree: Pri1.ged" → "Pri1.ged"), or empty when the source
        // has no ":detail". For user-entered people (Source "user:<kit>") the detail is the kit the person was
        // entered under, shown in the Origin column rather than as an editable entry.
        public string SourceOrigin
        {
            get
            {
                // A null Source is treated as empty, which falls through the switch below to an
                // empty result.
                string text = (Source ?? string.Empty).Trim();
                int colon = text.IndexOf(':');
                if (colon >= 0)
                {
                    // The split happens at the first colon only, so any later colons stay in the
                    // returned detail. The detail is trimmed, so "user: Kit1" yields "Kit1".
                    return text.Substring(colon + 1).Trim();
                }

                // The kit a person was found for: the kit owner (kit_import) or the match's tested kit (auto_match).
                return text.ToLowerInvariant() switch
                {
                    "kit_import" => Companies ?? string.Empty,
                    "auto_match" => MatchCompanies ?? string.Empty,
                    _ => string.Empty,
                };
            }
        }

        /// <summary>
        /// A whitespace-only id counts as absent.
        /// </summary>
        public bool HasWikiTree => !string.IsNullOrWhiteSpace(WikiTreeId);
    }

    public class WikiTreeMappingDisplayItem
    {
        public string PersonGuid { get; set; } = string.Empty;
        public string PersonName { get; set; } = string.Empty;
        public string PersonBirthDate { get; set; }
        public string PersonDeathDate { get; set; }
        public string ConfirmedWikiTreeId { get; set; }
        public int CandidateCount { get; set; }
        public string TopCandidateId { get; set; }
        public string TopCandidateName { get; set; }
        public string TopCandidateBirth { get; set; }
        public int TopConfidence { get; set; }
        public string TopReason { get; set; }
        public string TopStatus { get; set; }

        /// <summary>
        /// Uses IsNullOrEmpty, so a whitespace-only id counts as confirmed here, whereas
        /// PersonListItem.HasWikiTree checks for whitespace.
        /// </summary>
        public bool IsConfirmed => !string.IsNullOrEmpty(ConfirmedWikiTreeId);
        public string PersonYears => FormatYears(PersonBirthDate, PersonDeathDate);
        /// <summary>
        /// The choice depends only on TopCandidateId. A null name or birth renders as empty text,
        /// so name "A", birth "B" and id "X" give "A B → X".
        /// </summary>
        public string CandidateDisplay => !string.IsNullOrEmpty(TopCandidateId)
            ? $"{TopCandidateName} {TopCandidateBirth} → {TopCandidateId}"
            : "(no candidates)";

        static string FormatYears(string b, string d)
        {
            // Blank means null or whitespace, and non-blank values are used untrimmed. Both
            // present gives "b – d", birth only gives "b. b", death only gives "d. d", and neither
            // gives empty text.
            bool hb = !string.IsNullOrWhiteSpace(b), hd = !string.IsNullOrWhiteSpace(d);
            if (hb && hd) return b + " – " + d;
            if (hb) return "b. " + b;
            if (hd) return "d. " + d;
            return string.Empty;
        }
    }

    public class ProfileItem
    {
        public string guid { get; set; }
        public string name { get; set; }
        public string source { get; set; }
        public bool? IsSubscriber { get; set; }

        /// <summary>
        /// Returning name makes list controls that show an object's ToString display the profile
        /// name. A null name yields null.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }

    public class ProgressClass
    {
        /// <summary>
        /// Starts the counters at zero and the message at empty text. The type is left null.
        /// </summary>
        public ProgressClass()
        {
            message = string.Empty;
            cnt = 0;
            tot = 0;
            percent = 0;
        }
        public string type { get; set; }
        public string message { get; set; }
        /// <summary>
        /// The percent is stored on its own; nothing in this class derives it from cnt and tot.
        /// </summary>
        public float percent { get; set; }
        public int cnt { get; set; }
        public int tot { get; set; }
    }
}
