/*
 * Maps a sqlite-net table that ties eKit1 and eKit2 to a chromosome number, with decimal and
 * integer measures that SQL can sort and sum without casting.
 */
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{
    public class FTDNA_Chromo2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string eKit1 { get; set; }

        public string eKit2 { get; set; }

        public int chromosome { get; set; }
        public decimal cmfloat { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public int snpsI { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }
}
