using System;
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// Legacy table, superseded by FTDNA_Chromo2.
    /// </summary>
    [Obsolete("Legacy table — use FTDNA_Chromo2 instead")]
    public class FTDNA_Chromo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string resultId1 { get; set; }
        public string resultId2 { get; set; }
        public int chromosome { get; set; }

        /// <summary>String representation. Use cmfloat for SQL arithmetic.</summary>
        public string cm { get; set; }

        /// <summary>
        /// Numeric twin of cm. As text "12.5" sorts before "9.1"; as a number it sorts after.
        /// </summary>
        public decimal cmfloat { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }

        /// <summary>String representation; use snpsI for SQL arithmetic.</summary>
        public string snps { get; set; }

        public int snpsI { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }
}
