/*
 * Maps a sqlite-net table naming a kit and two match kits, with a nullable shared centimorgan
 * figure so a missing value stays NULL rather than zero.
 */
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{
    public class FTDNA_ICW2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string eKitKit { get; set; }

        public string eKitMatch1 { get; set; }

        public string eKitMatch2 { get; set; }

        public string created_date { get; set; }
        public string GF_Sync { get; set; }

        public decimal? sharedCentimorgans { get; set; }
    }
}
