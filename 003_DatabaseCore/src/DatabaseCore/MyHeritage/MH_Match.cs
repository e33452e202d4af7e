/*
 * Table classes for SQLite-net holding MyHeritage matches, shared segments, shared-match pairs,
 * trees with their people, and triangulated segments. Rows are linked by values, not foreign keys:
 * MH_Chromo.guid holds an MH_Match guid, and MH_Ancestors.TreeId holds an MH_Tree Id. Every class
 * except MH_Triangulate has an auto-increment Id that the library sets on insert. Run dates and
 * sync markers are strings.
 */
using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// A MyHeritage match; guid is "&lt;testid&gt;-&lt;matchid&gt;".
    /// </summary>
    public class MH_Match
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// The guid combines testid and matchid, so the same match seen from two tests gives two
        /// different guids.
        /// </summary>
        public string guid { get; set; }
        public string testid { get; set; }
        public string matchid { get; set; }
        public string match_detail_url { get; set; }
        public string name { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string gender { get; set; }
        public string country { get; set; }
        public string age { get; set; }
        public string birth_place { get; set; }
        public string person_url { get; set; }
        public string tree_url { get; set; }
        public string creatorid { get; set; }
        public string manager { get; set; }
        public string contact_manager { get; set; }
        public string estimated_relationship { get; set; }
        public string shared_surnames { get; set; }
        public string surnames { get; set; }
        public string notes { get; set; }
        /// <summary>
        /// GF_Sync also appears on MH_Chromo and MH_ICW, as a text column on each.
        /// </summary>
        public string GF_Sync { get; set; }
        /// <summary>
        /// Each of these run dates is kept as text for its own gather step.
        /// </summary>
        public string icwRunDate { get; set; }
        public string treeRunDate { get; set; }
        public string chromoRunDate { get; set; }
        public string triagRunDate { get; set; }
        public string CreatedDate { get; set; }
        /// <summary>
        /// The centimorgan and percentage values are decimal, while counts and kitId are int.
        /// </summary>
        public decimal totalCM { get; set; }
        public decimal percent_shared { get; set; }
        public decimal largestCM { get; set; }
        public decimal icwcMlow { get; set; }
        public int tree_size { get; set; }
        public int num_segments { get; set; }
        public int smart_matches { get; set; }
        public int kitId { get; set; }
        /// <summary>
        /// has_tree is stored as 0 or 1, separately from tree_size and tree_url.
        /// </summary>
        public bool has_tree { get; set; }
    }

    /// <summary>
    /// A MyHeritage shared segment; guid is the match guid, guid1 the test id.
    /// </summary>
    public class MH_Chromo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// This guid holds an MH_Match guid, so one match can have many segment rows.
        /// </summary>
        public string guid { get; set; }
        public string guid1 { get; set; }
        public string guid2 { get; set; }
        /// <summary>
        /// Chromosome is an int here, while CMA_Chromo and CB_Chromo hold it as a string.
        /// </summary>
        public int chromosome { get; set; }
        public int start { get; set; }
        public int end { get; set; }
        public string startrs { get; set; }
        public string endrs { get; set; }
        /// <summary>
        /// snps and cm describe the same segment from start to end.
        /// </summary>
        public int snps { get; set; }
        public decimal cm { get; set; }
        public string GF_Sync { get; set; }
    }

    /// <summary>
    /// A MyHeritage shared match pair.
    /// </summary>
    public class MH_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// id1 and id2 name the two matches of the pair; nothing here orders them or prevents the
        /// reverse pair.
        /// </summary>
        public string id1 { get; set; }
        public string id2 { get; set; }
        public decimal totalCM { get; set; }
        public decimal percent_shared { get; set; }
        public int num_segments { get; set; }
        /// <summary>
        /// triSegments is counted apart from num_segments.
        /// </summary>
        public int triSegments { get; set; }
        public string GF_Sync { get; set; }
    }

    /// <summary>
    /// A MyHeritage tree by URL.
    /// </summary>
    public class MH_Tree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// A tree is found by its URL, and its Id is what MH_Ancestors.TreeId holds.
        /// </summary>
        public string treeurl { get; set; }
        public string treeid { get; set; }
    }

    /// <summary>
    /// A person of a MyHeritage tree (TreeId is the MH_Tree row Id).
    /// </summary>
    public class MH_Ancestors
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// This is an int that holds an MH_Tree row Id, not the tree's own treeid string.
        /// </summary>
        public int TreeId { get; set; }
        public string matchid { get; set; }
        public string personId { get; set; }
        public string given { get; set; }
        public string surname { get; set; }
        public string birthdate { get; set; }
        public string deathdate { get; set; }
        public string birthplace { get; set; }
        public string deathplace { get; set; }
        /// <summary>
        /// Parent links are person ids within the same tree, stored as strings.
        /// </summary>
        public string fatherId { get; set; }
        public string motherId { get; set; }
    }

    /// <summary>
    /// A MyHeritage triangulated segment of a kit.
    /// </summary>
    public class MH_Triangulate
    {
        /// <summary>
        /// This class has no primary key, so rows are only inserted and queried; duplicates are not
        /// prevented.
        /// </summary>
        public string kitid { get; set; }
        public string guid1 { get; set; }
        public string guid2 { get; set; }
        public int chromosome { get; set; }
        public int start { get; set; }
        public int end { get; set; }
        public string startrs { get; set; }
        public string endrs { get; set; }
        public int snps { get; set; }
        public decimal cm { get; set; }
    }
}
