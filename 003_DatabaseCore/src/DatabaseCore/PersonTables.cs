using System;
using SQLite;
using System.Linq;

namespace DatabaseCore
{
    /// <summary>
    /// Raw import row used by the generic GUID binding screen.
    /// One row = one source match row from a provider, not yet assigned to a people entity.
    /// </summary>
    public class MatchImportRow
    {
        /// <summary>
        /// Strings start empty, so an object built in code never holds null here.
        /// </summary>
        public string MatchGuid { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string TestKitGuid { get; set; } = string.Empty;
    }

    /// <summary>
    /// Row returned when querying which DNA_People rows are bound to a specific Match_GUID.
    /// </summary>
    public class MatchPersonBindingRow
    {
        public string MatchGuid { get; set; } = string.Empty;
        public string PersonGuid { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other fields, DisplayName has no default and can be null.
        /// </summary>
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Counts raw rows per source and grouped, used by the manual people import confirmation screen.
    /// </summary>
    public class PersonSourceCount
    {
        public string Source { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    /// <summary>
    /// Synthetic person record — the core node of the DNA tree.
    /// Not linked to any provider at creation time.
    /// PersonGuid is the stable identifier for all cross-source matching.
    /// </summary>
    public class DNA_Person
    {
        /// <summary>
        /// Every new instance draws a fresh GUID in "D" form, 36 characters with hyphens. A row
        /// read back from the table replaces it with the stored key.
        /// </summary>
        [PrimaryKey]
        public string PersonGuid { get; set; } = Guid.NewGuid().ToString("D");

        /// <summary>
        /// FirstName and LastName start null, while DisplayName starts empty.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; } = string.Empty;

        public string BirthDate { get; set; }
        public string BirthPlace { get; set; }
        public string DeathDate { get; set; }
        public string DeathPlace { get; set; }
        public string Gender { get; set; }

        public string WikiTreeId { get; set; }
        public string Email { get; set; }
        public string Notes { get; set; }

        /// <summary>e.g. "Ancestry", "Gedcom", "MyHeritage"</summary>
        public string Source { get; set; }

        /// <summary>
        /// Both timestamps are taken in UTC when the object is constructed, not when it is saved.
        /// They come from two separate UtcNow calls, so on a new object they are nearly but not
        /// always exactly equal.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// No default, so this stays null until it is assigned.
        /// </summary>
        public string PrimaryKitGuid { get; set; }
    }

    /// <summary>
    /// A name variant for matching — spelling variations across sources.
    /// </summary>
    public class Surname_Variant
    {
        /// <summary>
        /// Id is 0 on a new object until the insert assigns the next row id.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// No unique attribute is declared, so the table accepts the same primary and alternate
        /// pair more than once.
        /// </summary>
        public string PrimarySurname { get; set; } = string.Empty;
        public string AlternateSurname { get; set; } = string.Empty;
        /// <summary>Which source first defined this variant.</summary>
        public string Source { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Links a DNA_Person to one provider kit (Ancestry, GEDmatch, etc.).
    /// A person may have 0 or more kit links.
    /// </summary>
    public class DNA_PersonKit
    {
        /// <summary>
        /// This is the same default as DNA_Person: a fresh GUID key for every new object.
        /// </summary>
        [PrimaryKey]
        public string PersonKitGuid { get; set; } = Guid.NewGuid().ToString("D");

        /// <summary>
        /// The link to DNA_Person.PersonGuid is by string value only, and no attribute checks that
        /// the person exists. Company and KitGuid together name the provider kit.
        /// </summary>
        public string PersonGuid { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;          // "Ancestry", "GEDmatch", etc.
        public string KitGuid { get; set; } = string.Empty;           // The provider's kit GUID
        public string KitName { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Links a DNA_Person to one provider match row.
    /// </summary>
    public class DNA_PersonMatch
    {
        [PrimaryKey]
        public string PersonMatchGuid { get; set; } = Guid.NewGuid().ToString("D");

        /// <summary>
        /// Person and match are joined by string value, as with kits. No unique attribute stops the
        /// same person and match pair from being linked twice.
        /// </summary>
        public string PersonGuid { get; set; } = string.Empty;
        public string MatchGuid { get; set; } = string.Empty;         // The provider's match GUID
        public string Company { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Links a DNA_Person to a GEDCOM individual in a specific tree.
    /// A person may be in multiple trees.
    /// GedcomPersonId uses "{CACHEID}:{INDIVIDUAL_ID}" format for uniqueness across loaded trees.
    /// </summary>
    public class Gedcom_PersonLink
    {
        /// <summary>
        /// Id is assigned on insert. A person may have several rows here, one per tree.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string PersonGuid { get; set; } = string.Empty;
        public int GedcomTreeId { get; set; }
        /// <summary>
        /// The cache-id prefix keeps identical individual ids from different loaded trees apart.
        /// </summary>
        public string GedcomPersonId { get; set; } = string.Empty;    // "{CACHEID}:{INDIVIDUAL_ID}"
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// User-curated DNA match entry: one person per row, optional WikiTree
    /// linkage, shared cM if known.
    /// </summary>
    public class Manual_Match
    {
        /// <summary>
        /// Stable identifier for this manual-match entry, assigned on creation.
        /// </summary>
        [PrimaryKey]
        public string ManualMatchGuid { get; set; } = Guid.NewGuid().ToString("D");

        /// <summary>
        /// The match-row GUID used when the entry is handled like a provider match.
        /// </summary>
        public string SyntheticMatchGuid { get; set; } = string.Empty;

        /// <summary>FK to the unified user DNA tree (DNA_Person.PersonGuid).</summary>
        public string PersonGuid { get; set; }

        /// <summary>
        /// The user's own test-kit GUID — the kit whose match list this
        /// manual match is added to.
        /// </summary>
        public string KitGuid { get; set; } = string.Empty;

        /// <summary>
        /// Company of the underlying kit (e.g. "Ancestry", "FTDNA", "LivingDNA").
        /// </summary>
        public string KitCompany { get; set; } = string.Empty;

        /// <summary>
        /// Person name as the user wants it identified.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The match's known (or estimated) shared cM.
        /// </summary>
        public decimal SharedCm { get; set; }

        /// <summary>
        /// Optional tree this match belongs to.
        /// </summary>
        public int? TreeId { get; set; }

        /// <summary>The WikiTree profile ID when known.</summary>
        public string WikiTreeAnchorId { get; set; }

        /// <summary>
        /// Free-text notes the user enters about this manual entry.
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// Where the row came from; "NONE" for a user-curated manual match.
        /// Stored as string (not an enum) so the vocabulary can be extended
        /// without a schema migration.
        /// </summary>
        public string TreeSource { get; set; } = "NONE";

        /// <summary>Creation timestamp (UTC).</summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        /// <summary>Last update timestamp (UTC).</summary>
        public DateTime UpdatedDate { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Links two DNA_People with a typed relationship assertion.
    /// This is how the "DNA Family Tree" is built from loose cM match data.
    /// </summary>
    public class DNA_PersonRelationship
    {
        /// <summary>
        /// Each row is one assertion from PersonGuid to RelatedPersonGuid. The Confidence range
        /// stated above is not checked by this class.
        /// </summary>
        [PrimaryKey]
        public string RelationshipGuid { get; set; } = Guid.NewGuid().ToString("D");

        /// <summary>The focus person.</summary>
        public string PersonGuid { get; set; } = string.Empty;

        /// <summary>The related person (e.g. parent, sibling, grandparent).</summary>
        public string RelatedPersonGuid { get; set; } = string.Empty;

        /// <summary>
        /// The relationship type, e.g. Parent, Child, Sibling, HalfSibling, Cousin.
        /// </summary>
        public string RelationType { get; set; } = string.Empty;

        /// <summary>User-assigned confidence level 0–100.</summary>
        public int Confidence { get; set; }

        /// <summary>Human label for the confidence level.</summary>
        public string ConfidenceLabel { get; set; }

        /// <summary>Evidence source names.</summary>
        public string Sources { get; set; }

        /// <summary>True when shared DNA (cM) evidence contributed to this assertion.</summary>
        public bool DnaConfirmed { get; set; }

        public string Notes { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedDate { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A WikiTree profile candidate identified as a potential match for a DNA_Person.
    /// </summary>
    public class DNA_PersonWikiTreeCandidate
    {
        /// <summary>
        /// Id is assigned on insert. One PersonGuid may have several candidate rows.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string PersonGuid { get; set; } = string.Empty;
        public string WikiTreeId { get; set; } = string.Empty;
        /// <summary>
        /// WikiTreeNumericId is text and may be null, while WikiTreeId defaults to empty. Status is
        /// free text here, so this class accepts values outside the three listed.
        /// </summary>
        public string WikiTreeNumericId { get; set; }

        public string CandidateFirstName { get; set; }
        public string CandidateLastName { get; set; }
        public string CandidateBirthDate { get; set; }
        public string CandidateDeathDate { get; set; }
        public string CandidateGender { get; set; }

        /// <summary>0–100 match score.</summary>
        public int Confidence { get; set; }

        /// <summary>e.g. "Exact name + birth year within 2 years"</summary>
        public string MatchReason { get; set; }

        /// <summary>"suggested" | "accepted" | "rejected"</summary>
        public string Status { get; set; } = "suggested";

        /// <summary>
        /// LastQueriedDate defaults to construction time. ReviewedDate is nullable and starts null.
        /// </summary>
        public DateTime LastQueriedDate { get; set; } = DateTime.UtcNow;
        public DateTime? ReviewedDate { get; set; }
    }

    /// <summary>
    /// Tracks when a DNA_Person last performed a WikiTree query.
    /// </summary>
    public class DNA_WikiTreeQueryStatus
    {
        /// <summary>
        /// PersonGuid is the primary key, so there is at most one status row per person. A later
        /// query must update that row rather than insert a second one.
        /// </summary>
        [PrimaryKey]
        public string PersonGuid { get; set; } = string.Empty;
        /// <summary>
        /// No default, so an unset value reads as DateTime.MinValue.
        /// </summary>
        public DateTime LastQueriedDate { get; set; }
        public int LastQueryResultCount { get; set; }
        public string LastError { get; set; }
    }

    /// <summary>
    /// A shared WikiTree ancestor identified between two DNA_People.
    /// </summary>
    public class Computed_WikiTreeCommonAncestors
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string PersonAGuid { get; set; } = string.Empty;
        public string PersonBGuid { get; set; } = string.Empty;

        /// <summary>WikiTree ID of the shared ancestor.</summary>
        public string AncestorWikiTreeId { get; set; } = string.Empty;
        public string AncestorName { get; set; } = string.Empty;
        public string AncestorBirthYear { get; set; }
        public string AncestorDeathYear { get; set; }

        /// <summary>How many generations above A (0 = A, 1 = parent, etc.)</summary>
        public int GenerationFromA { get; set; }
        /// <summary>
        /// This counts generations above B on the same scale as GenerationFromA. For example, first
        /// cousins sharing a grandparent give 2 and 2. An uncle and nephew sharing the uncle's
        /// parent give 1 and 2.
        /// </summary>
        public int GenerationFromB { get; set; }

        /// <summary>True for the most recent common ancestor.</summary>
        public bool IsMRCA { get; set; }

        /// <summary>
        /// No default, so this reads as DateTime.MinValue until it is set.
        /// </summary>
        public DateTime ComputeDate { get; set; }

        public string SubjectType { get; set; }
    }

    /// <summary>
    /// A WikiTree ancestor tree snapshot for a DNA match.
    /// </summary>
    public class Computed_WikiTreeAnchor
    {
        /// <summary>
        /// Id is assigned on insert. TestGuid, MatchGuid and Company tie the snapshot to one match
        /// of one tested kit.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string TestGuid { get; set; } = string.Empty;        // the person whose DNA is compared
        public string MatchGuid { get; set; } = string.Empty;       // the provider DNA match
        public string Company { get; set; } = string.Empty;

        public string WikiTreeId { get; set; } = string.Empty;
        public string WikiTreeNumericId { get; set; }
        public string TreeName { get; set; } = string.Empty;        // display name of the anchor profile

        /// <summary>
        /// Depth records the depth asked for, which is not necessarily how many generations were
        /// returned.
        /// </summary>
        public int Depth { get; set; }                               // requested ancestor depth

        /// <summary>
        /// How sure we are that this tree belongs to the DNA match.
        /// </summary>
        public int Confidence { get; set; }

        /// <summary>
        /// Hash of the tree, used to detect when it has changed.
        /// </summary>
        public string TreeHash { get; set; }

        /// <summary>
        /// No default, so this reads as DateTime.MinValue until it is set.
        /// </summary>
        public DateTime ComputeDate { get; set; }
    }

    /// <summary>
    /// A WikiTree ancestor-cluster: a set of matches whose WikiTree ancestor trees
    /// converge on the same named ancestor.
    /// </summary>
    public class Computed_WikiTreeCluster
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string TestGuid { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;

        public string AncestorWikiTreeId { get; set; } = string.Empty;
        public string AncestorName { get; set; } = string.Empty;
        public string AncestorBirthYear { get; set; }
        public string AncestorDeathYear { get; set; }
        public string AncestorGender { get; set; }

        /// <summary>
        /// These two counts are stored values and are not recalculated from the member rows by this
        /// class.
        /// </summary>
        public int MemberCount { get; set; }           // how many people share this ancestor
        public int MinGeneration { get; set; }        // closest generation from the ancestor

        public DateTime ComputeDate { get; set; }
    }

    /// <summary>
    /// Individual matches inside a Computed_WikiTreeCluster.
    /// </summary>
    public class Computed_WikiTreeClusterMember
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// ClusterId holds Computed_WikiTreeCluster.Id, which only exists once the cluster row has
        /// been inserted. A cluster therefore has to be written before its members.
        /// </summary>
        public int ClusterId { get; set; }
        public string MatchGuid { get; set; } = string.Empty;

        /// <summary>WikiTree ID through which this person reaches the cluster ancestor.</summary>
        public string ViaHandle { get; set; }

        /// <summary>Generation distance to the cluster ancestor.</summary>
        public int Generation { get; set; }

        /// <summary>
        /// A null value means no cM figure is stored. This is double, while Manual_Match uses
        /// decimal, so copying between them needs a conversion.
        /// </summary>
        public double? SharedCm { get; set; }
    }
}
