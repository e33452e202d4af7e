/*
 * Maps a sqlite-net table of FTDNA account login details that matches the 23andMe kit table column
 * for column, with Id assigned on insert.
 */
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{
    public class FTDNA_Kit
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string loginUsername { get; set; }
        public string kitnumber { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }
}
