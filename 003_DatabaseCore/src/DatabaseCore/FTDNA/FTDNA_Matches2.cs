/*
 * Maps a sqlite-net table of FTDNA matches keyed by an auto-assigned Id. Each row names two kit
 * values, eKit1 and eKit2, and holds the match's names, relationship estimates, haplogroups, tree
 * links and centimorgan figures. Most columns are strings; the icw dates are DateTime and two
 * centimorgan figures are decimals.
 */
using System;
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{
    public class FTDNA_Matches2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// No unique index covers eKit1 and eKit2, so storing the same pair again adds a second
        /// row.
        /// </summary>
        public string eKit1 { get; set; }

        public string eKit2 { get; set; }

        public string Name { get; set; }
        public string MatchPersonName { get; set; }
        public string Prefix { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Suffix { get; set; }
        public string Email { get; set; }
        public string HasFamilyTree { get; set; }
        public string ThirdParty { get; set; }
        public string Note { get; set; }
        public string Female { get; set; }
        public string contactId { get; set; }
        public string AboutMe { get; set; }
        public string PaternalAncestorName { get; set; }
        public string MaternalAncestorName { get; set; }
        public string strRbdate { get; set; }
        public string Relationship { get; set; }
        public string strRelationshipRange { get; set; }
        public string strSuggestedRelationship { get; set; }
        public string strRelationshipName { get; set; }
        public string totalCM { get; set; }
        public string userSurnames { get; set; }
        public string longestCentimorgans { get; set; }
        public string ydnaMarkers { get; set; }
        public string mtDNAMarkers { get; set; }
        public string yHaplo { get; set; }
        public string mtHaplo { get; set; }
        public string isxMatch { get; set; }
        public string ffBack { get; set; }
        public string bucketType { get; set; }
        public string nRownum { get; set; }
        public string familyTreeUrl { get; set; }
        public string wikiTreeUrl { get; set; }
        public string mhTreeUrl { get; set; }
        public string familySearchUrl { get; set; }
        public string created_date { get; set; }
        /// <summary>
        /// Non-nullable DateTime, so an unset date is stored and read as DateTime.MinValue and
        /// never as null.
        /// </summary>
        public DateTime icw_date { get; set; }
        public DateTime icw_tree { get; set; }

        /// <summary>
        /// Decimal forms beside the text centimorgan columns, giving numeric order where text would
        /// put "9" after "10".
        /// </summary>
        public decimal totalCMf { get; set; }
        public decimal longestCentimorgansf { get; set; }

        public string GF_Sync { get; set; }
    }
}
