/*
 * Plain result-row classes that SQLite-net's query methods fill by matching each returned column
 * name to a property name. A column with no matching property is ignored, and a property with no
 * matching column keeps its default value, so a renamed alias or property fails silently rather
 * than with an error. None of these classes has a primary key, so they serve reading only.
 */
namespace DatabaseCore
{
    // Rows of the cluster (CL), CMA, CB and GEDCOM-surname readers; the
    // property names are the SQL aliases of their queries.

    public class CL_Match
    {
        /// <summary>
        /// MatchID is a string so that each vendor's id, whatever its form, fits one column.
        /// </summary>
        public string MatchID { get; set; }
        public string Notes { get; set; }
        public string Name { get; set; }
        public string TreeURL { get; set; }
        public string MatchURL { get; set; }
        public string TreePrivate { get; set; }
        public string Starred { get; set; }
        public string HasHint { get; set; }
        /// <summary>
        /// Shared cM and longest block are decimal, and segment and tree counts are int.
        /// </summary>
        public decimal SharedCM { get; set; }
        public decimal LongestBlock { get; set; }
        public int SharedSegments { get; set; }
        public int TreeSize { get; set; }
        public bool Paternal { get; set; }
        public bool Maternal { get; set; }
    }

    public class CL_Ancestor
    {
        public string MatchID { get; set; }
        public string Surname { get; set; }
        public string Given { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public string BirthPlace { get; set; }
        public string DeathPlace { get; set; }
        public string FatherId { get; set; }
        public string MotherId { get; set; }
        public string PersonId { get; set; }
        public string RelId { get; set; }
    }

    /// <summary>
    /// Being a record, two CL_ICW rows with the same MatchID, ICWID and cM compare equal, which
    /// matters in sets or Distinct.
    /// </summary>
    public record CL_ICW
    {
        public string MatchID { get; set; }
        public string ICWID { get; set; }
        public decimal ICWSharedCM { get; set; }
    }

    public class CMA_Match
    {
        public string MatchID { get; set; }
        public string Name { get; set; }
        public string TreeURL { get; set; }
        public string MatchURL { get; set; }
        public decimal SharedCM { get; set; }
    }

    /// <summary>
    /// As with CL_ICW, record equality makes identical pairs compare equal.
    /// </summary>
    public record CMA_ICW
    {
        public string MatchID { get; set; }
        public string ICWID { get; set; }
    }

    public class CMA_Chromo
    {
        public string KitID { get; set; }
        /// <summary>
        /// Chromosome is a string here, so "X" and numbered chromosomes fit the same column and
        /// sort as text.
        /// </summary>
        public string Chromosome { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
        public int SNPS { get; set; }
        public decimal cM { get; set; }
    }

    public class CB_Match
    {
        public string KitID { get; set; }
        public string Name { get; set; }
        public string TreeURL { get; set; }
        public decimal SharedcM { get; set; }
        /// <summary>
        /// A list cannot come from a single query row and has no initializer, so Chromo is null
        /// after a query until it is filled with CB_Chromo rows.
        /// </summary>
        public List<CB_Chromo> Chromo { get; set; }
    }

    public class CB_Chromo
    {
        public string Chromosome { get; set; }
        public decimal cM { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
        public int SNPs { get; set; }
    }

    public class GWDSurname
    {
        public string LastName { get; set; }
        /// <summary>
        /// Files and People are counts taken from the query's aggregate columns.
        /// </summary>
        public int Files { get; set; }
        public int People { get; set; }
    }

    public class GWDPerson
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public string BirthLocation { get; set; }
        public string DeathLocation { get; set; }
        public string Sex { get; set; }
    }

    public class Gather_History_Summary
    {
        public string company { get; set; }
        public string kitIdentifier { get; set; }
        public string kitDescription { get; set; }
        public string userID { get; set; }
        /// <summary>
        /// LastRequestDate is a string, like Gather_History.requestDate, so it compares as text.
        /// </summary>
        public string LastRequestDate { get; set; }
        /// <summary>
        /// MaxCM and MinCM are decimal, matching Gather_History's metric columns.
        /// </summary>
        public decimal MaxCM { get; set; }
        public decimal MinCM { get; set; }
        public int MatchCount { get; set; }
        public int ICWCount { get; set; }
        public int ChromoCount { get; set; }
        public int TreeCount { get; set; }
    }
}
