using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// One DNA kit (test) per company and guid.
    /// </summary>
    public class DNA_Kits
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string company { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string id2 { get; set; }
        public string id3 { get; set; }
        public string role { get; set; }
        public string birthYear { get; set; }
        public string created_date { get; set; }
    }

    /// <summary>
    /// A vendor login (company and username).
    /// </summary>
    public class DNA_Login
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string company { get; set; }
        public string username { get; set; }
    }

    /// <summary>
    /// A gather process run for a kit.
    /// </summary>
    public class DNA_Process
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int dk_id { get; set; }
        public string start_time { get; set; }
    }

    /// <summary>
    /// Key/value settings of the database (DGVer and the migration markers).
    /// </summary>
    public class Settings
    {
        public string key { get; set; }
        public string val { get; set; }
    }

    /// <summary>
    /// A vendor tag (group) on a match.
    /// </summary>
    public class DNA_Tag
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string company { get; set; }
        public string matchguid { get; set; }
        public string testguid { get; set; }
        public string name { get; set; }
        public string created_date { get; set; }
    }

    /// <summary>
    /// A gather schedule.
    /// </summary>
    public class DNA_Schedule
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
    }

    /// <summary>
    /// One gather run of a kit with its counts.
    /// </summary>
    public class Gather_History
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string company { get; set; }
        public string kitIdentifier { get; set; }
        public string kitDescription { get; set; }
        public string userID { get; set; }
        public string requestDate { get; set; }
        public decimal metricMinCM { get; set; }
        public decimal metricMaxCM { get; set; }
        public int metricMatchCount { get; set; }
        public int metricTreeCount { get; set; }
        public int metricICWCount { get; set; }
        public int metricChromoCount { get; set; }
    }

    /// <summary>
    /// A tree of a match or of the user (source = vendor or GEDCOM).
    /// </summary>
    public class DGTree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string source { get; set; }
        public string treeid { get; set; }
        public string matchID { get; set; }
        public string basePersonId { get; set; }
        public string name { get; set; }
        public string treeurl { get; set; }
        public string sourceFilePath { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    /// <summary>
    /// A person of a DGTree (treeid is the DGTree row Id).
    /// </summary>
    public class DGIndividual
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int treeid { get; set; }
        public string source { get; set; }
        public string personId { get; set; }
        public string given { get; set; }
        public string surname { get; set; }
        public string birthdate { get; set; }
        public string deathdate { get; set; }
        public string birthplace { get; set; }
        public string deathplace { get; set; }
        public string fatherId { get; set; }
        public string motherId { get; set; }
        public string matchid { get; set; }
        public string relid { get; set; }
        public string sex { get; set; }
        public string created_date { get; set; }
        public DateTime? birthdt1 { get; set; }
    }
}
