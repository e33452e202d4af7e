/*
 * Defines a sqlite-net table of ancestor couples, each row holding a father's and a mother's tree
 * ids, kinship paths, relationship labels, life years and status flags for one test and match
 * pair. It also defines a plain CommonAncestorMatch class that pairs match statistics with the
 * same parent details for display. CommonAncestorMatch derives HasFather, HasMother and
 * AncestorSummary from the stored names and not-found flags.
 */
using System;
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{   
    /// <summary>
    /// Pins the table name, so renaming the class does not move its rows to a different table.
    /// </summary>
    [Table("AncestryAncestorCouple")]
    public class AncestryAncestorCouple
    {
        /// <summary>
        /// Nullable key, null until sqlite-net inserts the row and writes back the assigned value;
        /// Equals ignores it.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string TestGuid { get; set; }
        public string MatchGuid { get; set; }

        public string FatherAmtGid { get; set; }
        public string FatherBigTreeGid { get; set; }
        public string FatherKinshipPathToSampleId { get; set; }
        public string FatherKinshipPathFromSampleToMatch { get; set; }
        public bool FatherPotential { get; set; }
        public bool FatherInMatchTree { get; set; }
        public bool FatherInBestContributorTree { get; set; }
        public string FatherDisplayName { get; set; }
        public string FatherBirthYear { get; set; }
        public string FatherDeathYear { get; set; }
        public bool FatherNotFound { get; set; }
        public bool FatherVeiled { get; set; }
        public string FatherRelationshipToSampleId { get; set; }
        public string FatherRelationshipFromSampleToMatch { get; set; }
        /// <summary>
        /// Initialised to true, so a couple built in code stores true unless a caller clears it; a
        /// value read from the table replaces the default.
        /// </summary>
        public bool FatherIsMale { get; set; } = true;

        public string MotherAmtGid { get; set; }
        public string MotherBigTreeGid { get; set; }
        public string MotherKinshipPathToSampleId { get; set; }
        public string MotherKinshipPathFromSampleToMatch { get; set; }
        public bool MotherPotential { get; set; }
        public bool MotherInMatchTree { get; set; }
        public bool MotherInBestContributorTree { get; set; }
        public string MotherDisplayName { get; set; }
        public string MotherBirthYear { get; set; }
        public string MotherDeathYear { get; set; }
        public bool MotherNotFound { get; set; }
        public bool MotherVeiled { get; set; }
        public string MotherRelationshipToSampleId { get; set; }
        public string MotherRelationshipFromSampleToMatch { get; set; }

        public bool MotherIsFemale { get; set; } = true;

        /// <summary>
        /// Equality reads only TestGuid and MatchGuid, so two couples for pair (A, B) with
        /// different father names are equal, and a HashSet keeps only the first one added. Null
        /// guids equal null guids, and any argument that is not a couple gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as AncestryAncestorCouple;

            if (item == null)
            {
                return false;
            }

            return (this.TestGuid == item.TestGuid && this.MatchGuid == item.MatchGuid);
        }

        /// <summary>
        /// Combines the same two guids that Equals reads, so equal couples always hash alike;
        /// HashCode.Combine accepts null values.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(this.TestGuid, this.MatchGuid);
        }
    }

    /// <summary>
    /// Plain class with no table attributes that joins a match's shared centimorgans, segment count
    /// and predicted relationship with the couple's parent details, the match's own parents and a
    /// string of names.
    /// </summary>
    public class CommonAncestorMatch
    {
        public string TestGuid { get; set; }
        public string MatchGuid { get; set; }
        public string MatchDisplayName { get; set; }
        public decimal SharedCm { get; set; }
        public decimal LongestSegmentCm { get; set; }
        public int SharedSegments { get; set; }
        public string PredictedRelationship { get; set; }

        // Father info
        public string FatherDisplayName { get; set; }
        public string FatherBirthYear { get; set; }
        public string FatherDeathYear { get; set; }
        public string FatherKinshipPathToSampleId { get; set; }
        public string FatherKinshipPathFromSampleToMatch { get; set; }
        public string FatherRelationshipToSampleId { get; set; }
        public string FatherRelationshipFromSampleToMatch { get; set; }
        public bool FatherPotential { get; set; }
        public bool FatherNotFound { get; set; }
        public bool FatherVeiled { get; set; }

        // Mother info
        public string MotherDisplayName { get; set; }
        public string MotherBirthYear { get; set; }
        public string MotherDeathYear { get; set; }
        public string MotherKinshipPathToSampleId { get; set; }
        public string MotherKinshipPathFromSampleToMatch { get; set; }
        public string MotherRelationshipToSampleId { get; set; }
        public string MotherRelationshipFromSampleToMatch { get; set; }
        public bool MotherPotential { get; set; }
        public bool MotherNotFound { get; set; }
        public bool MotherVeiled { get; set; }

        public int TreeNodeCount { get; set; }

        // Match's own parents
        public string MatchFatherDisplayName { get; set; }
        public string MatchFatherBirthYear { get; set; }
        public string MatchMotherDisplayName { get; set; }
        public string MatchMotherBirthYear { get; set; }

        public string AllAncestorNames { get; set; }

        /// <summary>
        /// True only with a non-empty name and FatherNotFound false; a potential or veiled father
        /// still counts. AncestorSummary tests both flags: both true gives "Father &amp; Mother",
        /// one true gives that one name, and neither gives "(Unknown)".
        /// </summary>
        public bool HasFather => !string.IsNullOrEmpty(FatherDisplayName) && !FatherNotFound;
        public bool HasMother => !string.IsNullOrEmpty(MotherDisplayName) && !MotherNotFound;

        /// <summary>
        /// Two independent flags; nothing here stops both, or neither, from being set.
        /// </summary>
        public bool paternal { get; set; }
        public bool maternal { get; set; }
        public string parentCluster { get; set; }

        /// <summary>
        /// ancestorSummary: combined ancestor label for display.
        /// </summary>
        public string AncestorSummary =>
            (HasFather, HasMother) switch
            {
                (true, true) => $"{FatherDisplayName} & {MotherDisplayName}",
                (true, _) => FatherDisplayName,
                (_, true) => MotherDisplayName,
                _ => "(Unknown)"
            };
    }
}
