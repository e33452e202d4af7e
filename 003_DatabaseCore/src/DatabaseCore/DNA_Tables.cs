/*
 * Declares the sqlite-net row classes for the DNA database. They cover match, shared-match,
 * segment, profile and ancestry tables for several testing services, kit, segment and match tables
 * under the GM_ prefix, and bookkeeping tables for tree assignments, merge keys, WikiTree caches,
 * exclusions and computed ancestors. None carries a [Table] attribute, so sqlite-net names each
 * keyed table after its class and each column after its property. Most use an auto-increment Id
 * that SQLite assigns on insert, four are keyed on a string, and six have no key attribute at all.
 * Every type is a plain property bag with no behaviour or shared state.
 */
using System;
using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// Almost every column is a nullable string, including numeric-looking ones such as DNAShared,
    /// SegmentsShared and BirthYear. Values are therefore stored and compared as text, so a sort on
    /// "9" and "10" puts "10" first unless the caller parses the numbers.
    /// </summary>
    public class MeAnd23W_Matches
    {  //tbl_Matches 
        /// <summary>
        /// sqlite-net leaves this at 0 on a new object and writes the rowid SQLite generates back
        /// into Id after Insert, so a caller must not set it by hand for new rows.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// The same column name recurs in the FIANew, Profiles, Shares and Haplo tables, so rows
        /// for one login can be selected by it across all of them.
        /// </summary>
        public string? loginUsername { get; set; }
        /// <summary>
        /// The same column name recurs in the Triag, Profiles, FamilyTree, Shares and AncestryComp
        /// tables, which is how those rows can be related to a match.
        /// </summary>
        public string? psid { get; set; } 
        public string? Name { get; set; } 
        public string? Sex { get; set; } 
        public string? BirthYear { get; set; } 
        public string? Relationship { get; set; } 
        public string? PredictedRelationship { get; set; } 
        public string? PredictedRange { get; set; } 
        public string? DNAShared { get; set; } 
        public string? SegmentsShared { get; set; } 
        public string? MaternalHaplogroup { get; set; } 
        public string? PaternalHaplogroup { get; set; } 
        public string? Birthplace { get; set; } 
        public string? Residence { get; set; } 
        public string? Ancestry { get; set; } 
        public string? FamilySurnames { get; set; } 
        public string? FamilyLocations { get; set; } 
        public string? Notes { get; set; } 
        public string? SharingStatus { get; set; } 
        public string? IntroductionStatus { get; set; } 
        public string? can_resend { get; set; } 
        public string? resend_date { get; set; } 
        public string? added { get; set; } 
        public string? patsid { get; set; } 
        public string? matside { get; set; } 
        public string? rel_user { get; set; } 
        public string? rel_alg { get; set; } 
        public string? img { get; set; } 
        public string? eiid { get; set; } 
        public string? ehid { get; set; } 
        public string? eid { get; set; } 
        public string? first { get; set; } 
        public string? last { get; set; } 
        public string? visible { get; set; } 
        public string? url { get; set; } 
        public string? disc { get; set; } 
        public string? created_date { get; set; } 
        public string? sync { get; set; } 
    }

    /// <summary>
    /// Only Id is keyed, so nothing in the schema stops the same id1/id2 pair from being stored
    /// twice, or stored in both orders. sqlite-net keeps the decimal columns in a floating-point
    /// SQLite column, so exact decimal digits are not guaranteed after a round trip.
    /// </summary>
    public class MeAnd23W_ICW
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? id1 { get; set; }
        public string? id2 { get; set; }
        public decimal? totalCM { get; set; }
        public decimal? percent_shared { get; set; }
        public string? GF_Sync { get; set; }
    }

    /// <summary>
    /// psid, id1 and id2 are non-nullable strings with no initializer, unlike most columns here, so
    /// a new object holds null in them until they are assigned. The bool? keeps three states: NULL
    /// in the column is distinct from the 0 stored for false.
    /// </summary>
    public class MeAnd23W_Triag
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string psid { get; set; }
        public string id1 { get; set; }
        public string id2 { get; set; }
        public bool? triag { get; set; }
    }

    /// <summary>
    /// Chromosome and the position and distance columns are text, so range checks on them need
    /// parsing. Full is the only non-nullable value column and is stored as 0 or 1.
    /// </summary>
    public class MeAnd23W_FIANew
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? loginUsername { get; set; }
        public string? Chromosome { get; set; }
        public string? StartPoint { get; set; }
        public string? EndPoint { get; set; }
        public string? GeneticDistance { get; set; }
        public string? SNPs { get; set; }
        public bool Full { get; set; }
        public string? ShareID1 { get; set; }
        public string? ShareID { get; set; }
        public string? created_date { get; set; }
        public string? sync { get; set; }
    }

    /// <summary>
    /// Has exactly the same columns as MeAnd23W_Shares but is a separate class, so its rows live in
    /// a separate table.
    /// </summary>
    public class MeAnd23W_Profiles
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public string? loginUsername { get; set; }
        public string? psid { get; set; }
        public string? guid { get; set; }
        public string? name { get; set; }
        public string? source { get; set; }

        public string? created_date { get; set; }
        public string? sync { get; set; }
    }

    /// <summary>
    /// Links between people are held as text in parent_ids and partner_ids rather than as keyed
    /// rows. The schema therefore never checks that a referenced node_id exists, and following a
    /// link means parsing that text and looking the node up by node_id.
    /// </summary>
    public class MeAnd23W_FamilyTree
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? psid { get; set; }
        public string? node_id { get; set; }
        public string? annotation_id { get; set; }
        public string? parent_ids { get; set; }
        public string? partner_ids { get; set; }
        public string? sex { get; set; }
        public string? first_name { get; set; }
        public string? last_name { get; set; }
        public string? married_name { get; set; }
        public string? relationship_id { get; set; }
        public int? up { get; set; }
        public int? down { get; set; }
        public int? num_shared { get; set; }
        public bool? verified { get; set; }
        public bool? edited { get; set; }
        public bool? added_by_user { get; set; }
        public bool? deceased { get; set; }
        public bool? is_identical_twin { get; set; }
        public bool? is_adopted { get; set; }
        public string? profile_id { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>
    /// Has the same columns as MeAnd23W_Profiles, so code that fills one can fill the other with
    /// the same assignments.
    /// </summary>
    public class MeAnd23W_Shares
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public string? loginUsername { get; set; }
        public string? psid { get; set; }
        public string? guid { get; set; }
        public string? name { get; set; }
        public string? source { get; set; }

        public string? created_date { get; set; }
        public string? sync { get; set; }
    }

    /// <summary>
    /// Has two user-style id columns beside loginUsername. Nothing in the schema ties them to rows
    /// in other tables.
    /// </summary>
    public class MeAnd23W_Haplo
    {  //tbl_Haplo
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public string? haplogroup_name { get; set; }
        public string? you_id { get; set; }
        public string? user_id { get; set; }
        public string? loginUsername { get; set; }
        public string? created_date { get; set; }
        public string? sync { get; set; }
    }

    /// <summary>
    /// Uses the short attribute names, which resolve to the same sqlite-net attributes through the
    /// SQLite using directive. The percentage is held twice, as text in totalPercent and as a
    /// double in totalProportion, so any arithmetic should use the double. is_trace and is_broad
    /// are stored as int rather than bool.
    /// </summary>
    public class MeAnd23W_AncestryCompSummary
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string psid { get; set; }
        public string threshold { get; set; }
        public string population_id { get; set; }
        public string? label { get; set; }
        public string? parent_id { get; set; }
        public string? totalPercent { get; set; }
        public double totalProportion { get; set; }
        public string? hap1Percent { get; set; }
        public string? hap2Percent { get; set; }
        public int is_trace { get; set; }
        public int is_broad { get; set; }
        public string? color { get; set; }
        public string? metadata { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>
    /// Base-pair positions are long, unlike the int p1/p2 used by GM_Segment. Only Id is keyed, so
    /// loading the same segments again adds duplicates unless earlier rows for that psid and
    /// threshold are removed first.
    /// </summary>
    public class MeAnd23W_AncestryCompSegments
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string psid { get; set; }
        public string threshold { get; set; }
        public string population_id { get; set; }
        public string chromosome { get; set; }
        public int haplotype { get; set; }
        public long start_bp { get; set; }
        public long end_bp { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>
    /// barcode and matchBarcode are separate columns, so a row can record both sides of a match.
    /// Shared amount is kept both as decimal? dnaShared and as text dnaSharedPercentage.
    /// </summary>
    public class LivingDNA_Matches
    {  //tbl_Matches 
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? barcode { get; set; } 
        public int? matchId { get; set; } 
        public string? matchBarcode { get; set; }
        public string? Name { get; set; } 
        public string? username { get; set; } 
        public int? gender { get; set; } 
        public string? dateOfBirth { get; set; } 
        public string? countryOfBirth { get; set; } 
        public string? photo { get; set; } 
        public string? bio { get; set; } 
        /// <summary>
        /// rel_id is also a column of LivingDNA_Segments, so a match's segments can be selected by
        /// matching rel_id together with barcode.
        /// </summary>
        public int? rel_id { get; set; } 
        public int? segmentCount { get; set; } 
        public string? predictedRelationship { get; set; } 
        public string? degree { get; set; } 
        public decimal? dnaShared { get; set; } 
        public string? dnaSharedPercentage { get; set; } 
        public decimal? sharedSegment { get; set; }
        public int? sharedMatchesCount { get; set; } 
        public bool? newRecord { get; set; }
        public bool? inNetwork { get; set; }
        public bool? messaging { get; set; }
        public string? activityLevel { get; set; } 
        public string? yHaplogroup { get; set; } 
        public string? mtHaplogroup { get; set; } 
        public string? permissionsType { get; set; } 
        public int? version { get; set; } 
        public string? created_date { get; set; } 
    }

    /// <summary>
    /// Each segment keeps two coordinate systems: centimorgan bounds as decimal? and base-pair
    /// bounds as long?. Either pair may be null independently of the other.
    /// </summary>
    public class LivingDNA_Segments
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? barcode { get; set; } 
        public int? rel_id { get; set; } 
        public int? chromosome { get; set; } 
        public decimal? cmStart { get; set; } 
        public decimal? cmStop { get; set; } 
        public long? bpStart { get; set; } 
        public long? bpStop { get; set; } 
        public string? created_date { get; set; }
    }

    /// <summary>
    /// All region and haplogroup percentages are text, so totals across rows need parsing before
    /// they can be summed.
    /// </summary>
    public class LivingDNA_Dashboard
    {  //tbl_Dashboard
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? barcode { get; set; } 
        public string? regionTitle { get; set; } 
        public string? regionPercentage { get; set; } 
        public string? regionColour { get; set; } 
        public string? maternalGroup { get; set; } 
        public string? maternalPercentage { get; set; }
        public string? maternalRegion { get; set; } 
        public string? paternalGroup { get; set; } 
        public string? paternalPercentage { get; set; }
        public string? paternalRegion { get; set; } 
        public string? created_date { get; set; }  
    }
    
    /// <summary>
    /// Carries no key attribute. Each property has the same name and type as a column of
    /// LivingDNA_Matches, so a sqlite-net query selecting those columns fills it directly, since
    /// results are mapped by column name.
    /// </summary>
    public class LivingDNAMatch
    {
        public  string? Name { get; set; }
        public int? gender { get; set; }
        public  string? dateOfBirth { get; set; }
        public  string? countryOfBirth { get; set; }
        public  string? predictedRelationship { get; set; }
        public  string? degree { get; set; }
        public decimal? dnaShared { get; set; }
        public  string? dnaSharedPercentage { get; set; }
        public int? segmentCount { get; set; }
        public decimal? sharedSegment { get; set; }
        public int? sharedMatchesCount { get; set; }
        public  string? activityLevel { get; set; }
        public  string? yHaplogroup { get; set; }
        public  string? mtHaplogroup { get; set; }
        public  string? matchBarcode { get; set; }
    }
    
    /// <summary>
    /// The many bool? flags keep NULL apart from false. sharedCM is numeric but percentage is text,
    /// so sorting by closeness should use sharedCM.
    /// </summary>
    public class Genomelink_Matches
    {  //genomelink tbl_Matches 
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public int? ownerUserId { get; set; }
        public int? userId { get; set; }
        public string? publicProfileId { get; set; }
        public string? Name { get; set; }
        public string? initials { get; set; }
        public string? pic { get; set; }
        public string? provider { get; set; }
        public string? parentship { get; set; }
        public string? allParentship { get; set; }
        public string? primaryKinship { get; set; }
        public string? kinshipDescription { get; set; }
        public decimal? sharedCM { get; set; }
        public string? percentage { get; set; }
        public int? sharedMatchesCount { get; set; }
        public int? markersCompared { get; set; }
        public string? birthPlace { get; set; }
        public string? birthYear { get; set; }
        public string? age { get; set; }
        public string? email { get; set; }
        public string? lineage { get; set; }
        public bool? limited { get; set; }
        public bool? isPoked { get; set; }
        public bool? canPoke { get; set; }
        public bool? connectionRequest { get; set; }
        public bool? hasGedcom { get; set; }
        public bool? hasSharedSurnames { get; set; }
        public bool? hasFamilyUrls { get; set; }
        public bool? featured { get; set; }
        public int? sharedFamilySurnamesCount { get; set; }
        public int? algorithmicSortKey { get; set; }
        public string? backgroundColor { get; set; }
        public string? color { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>
    /// Each row ties three users together: the owner, the match, and a third user shared by both,
    /// as three nullable ints. Only Id is keyed, so nothing stops duplicate triples.
    /// </summary>
    public class Genomelink_ICW
    {  //genomelink tbl_ICW
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public int? ownerUserId { get; set; }
        public int? matchUserId { get; set; }
        public int? icwUserId { get; set; }
        public string? Name { get; set; }
        public string? parentship { get; set; }
        public string? primaryKinship { get; set; }
        public decimal? sharedCM { get; set; }
        public string? percentage { get; set; }
        public string? provider { get; set; }
        public int? sharedMatchesCount { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>
    /// Carries no key attribute. Every property matches a Genomelink_Matches column by name and
    /// type, so a sqlite-net query over that table can fill it directly.
    /// </summary>
    public class GenomelinkMatch 
    {
        public string? Name { get; set; }
        public string? provider { get; set; }
        public string? parentship { get; set; }
        public decimal? sharedCM { get; set; }
        public string? percentage { get; set; }
        public int? sharedMatchesCount { get; set; }
        public string? birthPlace { get; set; }
        public string? birthYear { get; set; }
        public string? publicProfileId { get; set; }
    }

    /// <summary>
    /// The int properties start at 0 through their initializers, so an object inserted without
    /// setting them stores 0 rather than a leftover value.
    /// </summary>
    public class GM_Kit { //tbl_Kit 
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? kit_num { get; set; }
        public string? name { get; set; }
        public string? sex { get; set; }
        public int WTId { get; set; } = 0;
        public string? WTNameID { get; set; }
        public string? email { get; set; }
        public string? id_ged { get; set; }
        public string? mtHaplo { get; set; }
        public string? YHaplo { get; set; }
        public int familyID { get; set; } = 0;
        public int gedID { get; set; } = 0;
        public int k2 { get; set; } = 0;
        public int kittype { get; set; } = 0;
        public string? Source { get; set; }
    }
    
    /// <summary>
    /// Positions p1 and p2 and the SNP count are non-nullable ints, so a NULL read from the
    /// database arrives as 0. cm is decimal but stored in a floating-point column by sqlite-net.
    /// </summary>
    public class GM_Segment  { //tbl_Segment
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public int chromosome { get; set; }
        public decimal cm { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public int snps { get; set; }
        public string? created_date { get; set; }
    }
    
    /// <summary>
    /// The decimal measures start at 0. The three DateTime columns have no initializer, so an
    /// object inserted without them carries DateTime.MinValue rather than a null.
    /// </summary>
    public class GM_Match { //tbl_Match
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public decimal largest { get; set; } = 0;
        public decimal x_largest { get; set; } = 0;
        public decimal x_shared { get; set; } = 0;
        public decimal shared { get; set; } = 0;
        public decimal gen { get; set; } = 0;
        public DateTime matchdate { get; set; }

        public DateTime icwdate { get; set; }

        public DateTime segdate { get; set; }
    }
    
    /// <summary>
    /// Carries no key attribute and uses float for totalCM, whereas the keyed tables use decimal.
    /// Values copied into it from decimal columns are rounded to single precision.
    /// </summary>
    public class GM_ICW 
    {
        public string? kita { get; set; } = null;
        public string? kitb { get; set; } = null;
        public float totalCM { get; set; } = 0;
    }

    /// <summary>
    /// One row per ancestor found for a kit pair. Only Id is keyed, so a repeated computation adds
    /// rows unless existing ones are deleted first.
    /// </summary>
    public class GM_CommonAncestor { // tbl_CommonAncestor
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public string? match_name { get; set; }
        public decimal match_cM { get; set; }
        public string? ancestor_name { get; set; }
        public string? first_name { get; set; }
        public string? last_name { get; set; }
        public string? birth_year { get; set; }
        public string? death_year { get; set; }
        public string? birth_location { get; set; }
        public string? death_location { get; set; }
        public string? descendant { get; set; }
        public string? tree_id { get; set; }
        public string? tree_name { get; set; }
    }

    /// <summary>
    /// Keyed only by Id and holding kita but no kitb, so rows for one kit are told apart by
    /// match_name and location.
    /// </summary>
    public class GM_CommonLocation { // tbl_CommonLocation
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? match_name { get; set; }
        public decimal match_cM { get; set; }
        public string? location { get; set; }
        public int person_count { get; set; }
        public string? tree_persons { get; set; }
    }

    /// <summary>
    /// Rows belong to a group through the int cluster column. total_cM is stored on every row
    /// rather than derived, so it has to be kept in step when segments are added or removed.
    /// </summary>
    public class GM_TriangulatedSegment { // tbl_TriangulatedSegments
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public string? match_name { get; set; }
        public string? email { get; set; }
        public int cluster { get; set; }
        public int chromosome { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public decimal cm { get; set; }
        public int snps { get; set; }
        public decimal total_cM { get; set; }
    }
    
    /// <summary>
    /// Carries no key attribute. Its string properties start as string.Empty, so they are never
    /// null unless a caller assigns null.
    /// </summary>
    public class KitTreeInfo
    {
        public string KitGuid { get; set; } = string.Empty;
        public string KitName { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public int MatchTreeCount { get; set; }
        public int PersonCount { get; set; }
    }

    /// <summary>
    /// Only Id is keyed, so a kit can have several assignment rows for the same Company. Code that
    /// expects one tree per kit has to pick among them, for example by AssignDate.
    /// </summary>
    public class Kit_TreeAssignment
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string KitGuid { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public int TreeId { get; set; }
        public string TreeSource { get; set; } = string.Empty;
        public string? SourceKitGuid { get; set; }
        public DateTime AssignDate { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Keyed on the alias, so each alias maps to at most one canonical key: a second Insert with
    /// the same alias fails, while InsertOrReplace overwrites it. Many aliases may share one
    /// canonical key, and nothing stops a canonical key from itself appearing as an alias.
    /// </summary>
    public class MergeKeyAlias
    {
        [PrimaryKey]
        public string AliasMergeKey { get; set; } = string.Empty;
        public string CanonicalMergeKey { get; set; } = string.Empty;
        public string AliasDisplayName { get; set; } = string.Empty;
        public string CanonicalDisplayName { get; set; } = string.Empty;
        public DateTime AssignedAt { get; set; }
    }

    /// <summary>
    /// The pair is stored in the order given and only Id is keyed, so (A, B) and (B, A) are
    /// different rows. A check for an unordered pair has to test both orders.
    /// </summary>
    public class Questionable_Pair_Exclusion
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string MergeKeyA { get; set; } = string.Empty;
        public string MergeKeyB { get; set; } = string.Empty;
        public DateTime ExcludedAt { get; set; }
    }

    /// <summary>
    /// Has the same columns as Kit_TreeAssignment except Company. Several trees may be attached to
    /// one kit.
    /// </summary>
    public class Kit_EnrichmentTree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string KitGuid { get; set; } = string.Empty;
        public string TreeSource { get; set; } = string.Empty;
        public int TreeId { get; set; }
        public string? SourceKitGuid { get; set; }
        public DateTime AssignDate { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// The key is MergeKey, not WikiTreeId, so one WikiTree id may be assigned to several merge
    /// keys but each merge key points to exactly one id. Assigning an existing key again with
    /// InsertOrReplace replaces its previous id.
    /// </summary>
    public class WikiTreeMergeKeyAssignment
    {
        public string WikiTreeId { get; set; } = string.Empty;
        [PrimaryKey]
        public string MergeKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Years { get; set; } = string.Empty;
        public DateTime AssignedAt { get; set; }
    }

    /// <summary>
    /// Keyed on WikiTreeId, so each person is cached once and a refetch must replace the row.
    /// Parents are stored as id strings with no foreign key, so a parent id may name a person who
    /// has no row yet.
    /// </summary>
    public class WikiTreePersonRow
    {
        [PrimaryKey]
        public string WikiTreeId { get; set; } = string.Empty;

        public string? FirstName { get; set; }
        public string? LastNameAtBirth { get; set; }
        public string? BirthDate { get; set; }
        public string? DeathDate { get; set; }
        public string? Gender { get; set; }
        public string? FatherWtId { get; set; }
        public string? MotherWtId { get; set; }
        /// <summary>
        /// The units of this timestamp are set by whichever code writes it; the same long form is
        /// used by WikiTreeAnchorFetch.FetchedAt.
        /// </summary>
        public long FetchedAt { get; set; }
    }

    /// <summary>
    /// Only Id is keyed, so repeated fetches of one anchor at the same Depth and Direction each add
    /// a row. The latest one is found by FetchedAt.
    /// </summary>
    public class WikiTreeAnchorFetch
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string AnchorWikiTreeId { get; set; } = string.Empty;
        public int Depth { get; set; }
        public string Direction { get; set; } = string.Empty;
        public long FetchedAt { get; set; }
        public int PeopleCount { get; set; }
    }

    /// <summary>
    /// Only Id is keyed, so a match can have several override rows for a Company. Reading code has
    /// to choose among them, for example by AssignDate.
    /// </summary>
    public class Match_TreeOverride
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string MatchGuid { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public int OverrideTreeId { get; set; }
        public DateTime AssignDate { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Only Id is keyed, so the same kit, match and company can be excluded more than once. Reason
    /// is optional.
    /// </summary>
    public class Match_Excluded
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string KitGuid { get; set; } = string.Empty;
        public string MatchGuid { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string? Reason { get; set; }
        public DateTime ExcludedAt { get; set; }
    }

    /// <summary>
    /// Generation and MatchLevel are non-nullable ints. IsMRCA is stored as 0 or 1, and ComputeDate
    /// records when each row was produced.
    /// </summary>
    public class Computed_CommonAncestors
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string KitGuid { get; set; } = string.Empty;
        public string MatchGuid { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string AncestorName { get; set; } = string.Empty;
        public string? AncestorBirthYear { get; set; }
        public string? AncestorDeathYear { get; set; }
        public string? AncestorGender { get; set; }
        public int Generation { get; set; }
        public int MatchLevel { get; set; }
        public bool IsMRCA { get; set; }
        public DateTime ComputeDate { get; set; }
    }

    /// <summary>
    /// Holds per-kit run statistics. Only Id is keyed, so several rows may exist for one kit,
    /// company and MatchLevel.
    /// </summary>
    public class Computed_AncestorStatus
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string KitGuid { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public int MatchLevel { get; set; }
        public DateTime LastComputeDate { get; set; }
        public int MatchesProcessed { get; set; }
        public int AncestorsFound { get; set; }
    }

    /// <summary>
    /// Carries no key attribute. parentCluster is a non-nullable string with no initializer, so it
    /// holds null until assigned even though its type suggests otherwise.
    /// </summary>
    public class CommonAncestorMatchInfo
    {
        public string MatchGuid { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public decimal SharedCm { get; set; }
        public decimal LongestSegmentCm { get; set; }
        public int SharedSegments { get; set; }
        public string? PredictedRelationship { get; set; }
        public int TreeNodeCount { get; set; }
        public string? MatchFatherDisplayName { get; set; }
        public string? MatchFatherBirthYear { get; set; }
        public string? MatchMotherDisplayName { get; set; }
        public string? MatchMotherBirthYear { get; set; }
        
        /// <summary>
        /// A single string holding many ancestor names; how the names are separated is decided by
        /// the code that fills it.
        /// </summary>
        public string? AllAncestorNames { get; set; }

        public bool paternal { get; set; }
        public bool maternal { get; set; }
        public string parentCluster { get; set; }
    }
    
    /// <summary>
    /// Carries no key attribute. kitb matches a GM_Match column and WTId and WTNameID match GM_Kit
    /// columns, but no table shown has a KitName column. A sqlite-net query filling it therefore
    /// has to alias a column to KitName, since results are mapped by name.
    /// </summary>
    public class GmMatchWithWikiTree
    {
        public string? kitb { get; set; }
        public int WTId { get; set; }
        public string? WTNameID { get; set; }
        public string? KitName { get; set; }
    }

    /// <summary>
    /// Keyed on the nullable KitIdentifier string, so each kit has one summary row and refreshing
    /// it needs InsertOrReplace or Update. The counts are stored values that are not derived by the
    /// database, so they are only as current as LastUpdated.
    /// </summary>
    public class DNA_KitSummary
    {
        [PrimaryKey]
        public string? KitIdentifier { get; set; }
        public string? Company { get; set; }
        public string? KitName { get; set; }
        public int MatchCount { get; set; }
        public int ICWCount { get; set; }
        public int ChromosomeCount { get; set; }
        public int SurnameCount { get; set; }
        public int AncestorCount { get; set; }
        public int TreeCount { get; set; }
        public string? LastUpdated { get; set; }
    }
}
