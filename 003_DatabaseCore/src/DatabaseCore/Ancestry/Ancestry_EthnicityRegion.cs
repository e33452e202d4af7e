/*
 * Defines sqlite-net tables for Ancestry data: a region lookup with its parent region, per-match
 * region percentages, per-chromosome ethnicity blocks, shared journeys, match details, circles,
 * tree persons, an ethnicity code lookup, in-common-with rows, locations and shared birth
 * locations. The two lookups key on a string column, and every other table uses a nullable Id
 * assigned on insert. Rows refer to one another only through string values such as testGuid,
 * matchGuid, matchid and regionKey. No foreign keys are declared, so the schema accepts a row that
 * names a key with no matching row.
 */
using System;

using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// Lookup of Ancestry ethnicity regions, keyed by regionKey.
    /// </summary>
    public class Ancestry_EthnicityRegion
    {
        /// <summary>
        /// Natural key: a second Insert with the same regionKey fails on the primary key
        /// constraint, while InsertOrReplace overwrites the existing row.
        /// </summary>
        [PrimaryKey]
        public string regionKey { get; set; }

        public string regionDisplayName { get; set; }

        /// <summary>Parent region key</summary>
        public string macroRegionKey { get; set; }
        public string macroRegionDisplayName { get; set; }

        /// <summary>
        /// Stored beside the key but not part of it, so only one version of each region can exist
        /// at a time.
        /// </summary>
        public int version { get; set; }
    }

    /// <summary>
    /// Links a matchGuid to a regionKey with a whole-number percent; there is no unique index, so a
    /// repeated match and region pair is accepted as a new row.
    /// </summary>
    public class Ancestry_MatchEthnicityRegion
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string matchGuid { get; set; }
        public string regionKey { get; set; }
        public int percent { get; set; }
        public string created_date { get; set; }
    }

    /// <summary>
    /// One row per chromosome-painting block in an account's ethnicity estimate.
    /// </summary>
    public class Ancestry_EthnicitySegment
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string testGuid { get; set; }

        public int version { get; set; }

        public string parent { get; set; }

        public string parentSide { get; set; }

        public int chromosome { get; set; }

        /// <summary>
        /// Each block keeps both a fractional span and absolute start and end positions; nothing
        /// here keeps the two forms in step.
        /// </summary>
        public double startFraction { get; set; }

        public double endFraction { get; set; }

        public long startPos { get; set; }

        public long endPos { get; set; }

        public string regionKey { get; set; }

        public string regionName { get; set; }
        public string created_date { get; set; }
    }

    /// <summary>
    /// One row per (test, match, journey) triple.
    /// </summary>
    public class Ancestry_SharedJourneys
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        /// <summary>
        /// Together with the next two columns this forms one unique index in the order testGuid,
        /// matchGuid, journeyId, so inserting the same triple twice raises a constraint error.
        /// </summary>
        [Indexed(Name = "IDX_ASJ_unique", Order = 1, Unique = true)]
        public string testGuid { get; set; }

        [Indexed(Name = "IDX_ASJ_unique", Order = 2, Unique = true)]
        public string matchGuid { get; set; }

        /// <summary>
        /// Defaults to null, and SQLite treats nulls in a unique index as distinct, so rows (T, M,
        /// null) can be inserted any number of times without a conflict.
        /// </summary>
        [Indexed(Name = "IDX_ASJ_unique", Order = 3, Unique = true)]
        public string journeyId { get; set; } = null;

        public string displayName { get; set; } = null;

        public string created_date { get; set; }
    }

    public class Ancestry_matchDetail
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string testGuid { get; set; }
        public string matchGuid { get; set; }

        /// <summary>
        /// Number of shared DNA segments between the two testers.
        /// </summary>
        public int sharedSegments { get; set; }

        public string matchMemberSinceYear { get; set; }

        public string matchTestAdminUcdmId { get; set; }

        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class Ancestry_matchCircles
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string testGuid { get; set; }
        public string matchGuid { get; set; }

        public string name { get; set; }

        public string personId { get; set; }

        public string treeId { get; set; }

        public string cadId { get; set; }

        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class Ancestry_matchTrees
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string matchid { get; set; }
        public string surname { get; set; }
        public string given { get; set; }

        public string birthdate { get; set; }
        public string deathdate { get; set; }
        public string birthplace { get; set; }
        public string deathplace { get; set; }
        public string relid { get; set; }

        public string personId { get; set; }
        public string fatherId { get; set; }
        public string motherId { get; set; }

        public string source { get; set; }

        public string created_date { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }

        /// <summary>
        /// Nullable dates stored beside the text birthdate and deathdate, so an unset value reads
        /// as null instead of DateTime's minimum value.
        /// </summary>
        public System.DateTime? birthdt1 { get; set; }

        public System.DateTime? birthdt2 { get; set; }

        public System.DateTime? deathdt1 { get; set; }

        public System.DateTime? deathdt2 { get; set; }

        public string subjectGender { get; set; }
    }

    public class Ancestry_Ethnicity
    {
        /// <summary>
        /// String key, so each code maps to exactly one value row.
        /// </summary>
        [PrimaryKey]
        public string code { get; set; }
        public string value { get; set; }
    }

    public class Ancestry_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string matchid { get; set; }
        public string icwid { get; set; }
        public string created_date { get; set; }

        /// <summary>
        /// Nullable, so a missing figure stays NULL instead of reading as zero; the same holds for
        /// confidence, meiosis and numSharedSegments.
        /// </summary>
        public decimal? sharedCentimorgans { get; set; }

        public decimal? confidence { get; set; }

        public int? meiosis { get; set; }

        public int? numSharedSegments { get; set; }

        public string GF_Sync { get; set; }
    }

    public class Ancestry_Locations
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string locationName { get; set; }
        public string coords { get; set; }
        public string loginUsername { get; set; }
    }

    public class Ancestry_SharedBirthLocations
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string testGuid { get; set; }
        public string matchGuid { get; set; }
        public int? locationId { get; set; }
        public string samplePeople { get; set; }
        public string matchPeople { get; set; }
        public int? personCount { get; set; }
        public string loginUsername { get; set; }
        public string sync { get; set; }
    }
}
