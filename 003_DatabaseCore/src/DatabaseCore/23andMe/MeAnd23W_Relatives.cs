/*
 * Defines the sqlite-net shapes for 23andMe data: a kit table of account login details, a
 * relatives table with one row per reported relative, and a match class that carries a relative's
 * values but has no key attribute. Both tables get an Id that SQLite assigns on insert, and every
 * other column is a string, including dates, counts and flags. The match class shares 34 property
 * names with the relatives table and adds cm. loginUsername, psid, the created, icw, chromo and
 * sync columns, and everything from MaxSegmentLength down exist only on the table, so they must be
 * set separately when a match becomes a row.
 */
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{
    // ── 23andMe tables ────────────────────────────────────────────────────────

    /// <summary>Credentials for one 23andMe account.</summary>
    public class MeAnd23W_Kit
    {
        /// <summary>
        /// Left at zero before insert; sqlite-net writes the new row's key back into this property
        /// once Insert succeeds.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// The relatives table has a column of the same name, so the two tables share a text column
        /// to join or filter on.
        /// </summary>
        public string loginUsername { get; set; }
        public string kitnumber { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    /// <summary>
    /// DNA relatives reported by 23andMe.
    /// </summary>
    public class MeAnd23W_Relatives
    {
        /// <summary>
        /// Auto-assigned key; no column here is marked unique, so a relative stored a second time
        /// gets a second row.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string loginUsername { get; set; }
        public string psid { get; set; }
        public string Name { get; set; }
        public string Sex { get; set; }
        public string BirthYear { get; set; }
        public string Relationship { get; set; }
        public string PredictedRelationship { get; set; }
        public string PredictedRange { get; set; }
        /// <summary>
        /// Stored as text, so SQL orders it character by character and "9" sorts after "10"; cast
        /// it to compare numerically.
        /// </summary>
        public string DNAShared { get; set; }
        public string SegmentsShared { get; set; }
        public string MaternalHaplogroup { get; set; }
        public string PaternalHaplogroup { get; set; }
        public string Birthplace { get; set; }
        public string Residence { get; set; }
        public string Ancestry { get; set; }
        public string FamilySurnames { get; set; }
        public string FamilyLocations { get; set; }
        public string Notes { get; set; }
        public string SharingStatus { get; set; }
        public string IntroductionStatus { get; set; }
        public string can_resend { get; set; }
        public string resend_date { get; set; }
        public string added { get; set; }
        public string patsid { get; set; }
        public string matside { get; set; }
        public string rel_user { get; set; }
        public string rel_alg { get; set; }
        public string img { get; set; }
        public string eiid { get; set; }
        public string ehid { get; set; }
        public string eid { get; set; }
        public string first { get; set; }
        public string last { get; set; }
        public string visible { get; set; }
        public string url { get; set; }
        public string disc { get; set; }
        public string created_date { get; set; }
        public string icw_date { get; set; }
        public string chromo_date { get; set; }
        public string sync { get; set; }
        /// <summary>
        /// The columns from here to GenotypeStatus have no counterpart on the match class and stay
        /// null unless set directly.
        /// </summary>
        public string MaxSegmentLength { get; set; }
        public string IsFavorite { get; set; }
        public string CurrentLocationLat { get; set; }
        public string CurrentLocationLong { get; set; }
        public string GrandparentLocations { get; set; }
        public string TimeLastActive { get; set; }
        public string HasFamilySearch { get; set; }
        public string PrivacyContexts { get; set; }
        public string HasExchangedMessage { get; set; }
        public string HasPendingInboundInvitation { get; set; }
        public string HasPendingOutboundInvitation { get; set; }
        public string FamilyTreeUrl { get; set; }
        public string AncestryComposition { get; set; }
        public string TreeNodeId { get; set; }
        public string Initials { get; set; }
        public string AboutMe { get; set; }
        public string GenotypeStatus { get; set; }
    }


    /// <summary>
    /// A single DNA relative reported by 23andMe for a given subject kit.
    /// </summary>
    public class MeAnd23WMatch
    {
        public string Name { get; set; }
        public string Sex { get; set; }
        public string BirthYear { get; set; }
        public string Relationship { get; set; }
        public string PredictedRelationship { get; set; }
        public string PredictedRange { get; set; }
        public string DNAShared { get; set; }
        public string SegmentsShared { get; set; }
        public string PaternalHaplogroup { get; set; }
        public string MaternalHaplogroup { get; set; }
        public string Birthplace { get; set; }
        public string Residence { get; set; }
        public string Ancestry { get; set; }
        public string FamilySurnames { get; set; }
        public string FamilyLocations { get; set; }
        public string Notes { get; set; }
        public string SharingStatus { get; set; }
        public string IntroductionStatus { get; set; }
        public string can_resend { get; set; }
        public string resend_date { get; set; }
        public string added { get; set; }
        public string patsid { get; set; }
        public string matside { get; set; }
        public string rel_user { get; set; }
        public string rel_alg { get; set; }
        public string img { get; set; }
        public string eiid { get; set; }
        public string ehid { get; set; }
        public string eid { get; set; }
        public string first { get; set; }
        public string last { get; set; }
        public string visible { get; set; }
        public string url { get; set; }
        public string disc { get; set; }

        /// <summary>
        /// Exists only on this class; the relatives table has no cm column, so a relatives row has
        /// nowhere to hold this value.
        /// </summary>
        public string cm { get; set; }
    }
}
