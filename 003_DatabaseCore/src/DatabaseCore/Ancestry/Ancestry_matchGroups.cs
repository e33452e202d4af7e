/*
 * Table classes for SQLite-net, which by default maps each class to a table of its name and each
 * property to a column of its name. Classes marked PrimaryKey and AutoIncrement get their Id set
 * by the library on insert. Ancestry_Profiles and Ancestry_RelationshipPredictions have no primary
 * key, so SQLite-net's key-based Update and Delete cannot be used on them. Many flags and dates
 * are stored as text columns.
 */
using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// An Ancestry match of a test (testGuid) with its list facts.
    /// </summary>
    public class Ancestry_matchGroups
    {
        /// <summary>
        /// Because the Id is nullable, it is null before insert and then holds the row id that
        /// SQLite-net assigns.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        /// <summary>
        /// The summary identifies a match by this test guid and matchGuid; no unique constraint is
        /// declared on the pair.
        /// </summary>
        public string testGuid { get; set; }
        public string matchGuid { get; set; }
        public string matchTestDisplayName { get; set; }
        public string matchTestAdminDisplayName { get; set; }
        public string matchTestAdminUcdmId { get; set; }
        public string userPhoto { get; set; }
        public string subjectGender { get; set; }
        public string parentCluster { get; set; }
        public string groupName { get; set; }
        public string treeId { get; set; }
        public string matchTreeId { get; set; }
        /// <summary>
        /// The run dates are strings, so sorting or comparing them works as text, not as dates.
        /// </summary>
        public string icwRunDate { get; set; }
        public string treeRunDate { get; set; }
        public string matchRunDate { get; set; }
        public string created_date { get; set; }
        public string loginUsername { get; set; }
        /// <summary>
        /// These flags are text columns, not bool, unlike the bool fields below.
        /// </summary>
        public string sync { get; set; }
        public string note { get; set; }
        public string viewed { get; set; }
        public string starred { get; set; }
        public string hasHint { get; set; }
        public string matchTreeIsPrivate { get; set; }
        public string GF_Sync { get; set; }
        /// <summary>
        /// The centimorgan values are decimal, while confidence is a float.
        /// </summary>
        public decimal sharedCentimorgans { get; set; }
        public decimal totalSharedCentimorgans { get; set; }
        public decimal longestSegmentCentimorgans { get; set; }
        public float confidence { get; set; }
        public int sharedSegment { get; set; }
        public int meiosisValue { get; set; }
        public int percentDna { get; set; }
        public int matchTreeNodeCount { get; set; }
        /// <summary>
        /// The bool columns are stored by SQLite-net as integers 0 and 1.
        /// </summary>
        public bool fetchedSegmentInfo { get; set; }
        public bool commonAncestor { get; set; }
        public bool paternal { get; set; }
        public bool maternal { get; set; }
    }

    /// <summary>
    /// An Ancestry login and kit.
    /// </summary>
    public class Ancestry_Kit
    {
        /// <summary>
        /// This Id is a non-nullable int, so it reads 0 until the insert sets it.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string loginUsername { get; set; }
        public string kitnumber { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    /// <summary>
    /// An Ancestry profile (a test's owner) and its tree.
    /// </summary>
    public class Ancestry_Profiles
    {
        /// <summary>
        /// Without a PrimaryKey attribute, rows can be inserted and queried, but not updated or
        /// deleted by key.
        /// </summary>
        public string guid { get; set; }
        public string name { get; set; }
        public string treeId { get; set; }
    }

    /// <summary>
    /// What Ancestry says of a match's trees, keyed by the match guid.
    /// </summary>
    public class Ancestry_TreeData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string TestGuid { get; set; }
        /// <summary>
        /// TreeSize is nullable, so an unknown size stays NULL instead of 0.
        /// </summary>
        public int? TreeSize { get; set; }
        public bool PublicTree { get; set; }
        public bool PrivateTree { get; set; }
        public bool UnlinkedTree { get; set; }
        public bool NoTrees { get; set; }
        public bool TreeUnavailable { get; set; }
        public string TreeId { get; set; }
    }

    /// <summary>
    /// Ancestry's relationship predictions for a match.
    /// </summary>
    public class Ancestry_RelationshipPredictions
    {
        /// <summary>
        /// This table has no primary key, so several prediction rows for one match can coexist.
        /// </summary>
        public string testGuid { get; set; }
        public string matchGuid { get; set; }
        public string label { get; set; }
        public string path { get; set; }
        /// <summary>
        /// The probability is an int column, so any fraction is not kept.
        /// </summary>
        public int distributionProbability { get; set; }
        public int predictionRank { get; set; }
        public string created_date { get; set; }
    }

    /// <summary>
    /// An Ancestry match's profile (name, managers, photo).
    /// </summary>
    public class Ancestry_MatchProfile
    {
        /// <summary>
        /// As in Ancestry_matchGroups, the nullable Id stays null until the insert sets it.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string matchGuid { get; set; }
        public string matchName { get; set; }
        public string matchUcdmid { get; set; }
        public string managedUcdmid { get; set; }
        public string managedName { get; set; }
        public string displayGender { get; set; }
        public string photoUrl { get; set; }
        public string created_date { get; set; }
    }
}
