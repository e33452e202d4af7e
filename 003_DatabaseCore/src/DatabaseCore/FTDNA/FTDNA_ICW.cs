/*
 * Maps a sqlite-net table linking two result ids to two in-common-with result ids under an
 * auto-assigned Id; the Obsolete attribute makes each reference raise a build warning.
 */
using System;
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// Legacy table, superseded by FTDNA_ICW2.
    /// </summary>
    [Obsolete("Legacy table — use FTDNA_ICW2 instead")]
    public class FTDNA_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string resultId1 { get; set; }
        public string resultId2 { get; set; }
        public string icw_resultId1 { get; set; }
        public string icw_resultId2 { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }
}
