/*
 * Maps a sqlite-net table of FTDNA family-tree persons, with one row per person entry, an
 * auto-assigned Id, and every other column, flags and numbers included, held as text. Each row
 * carries its tree id, kit numbers, name parts, birth and death details split into day, month and
 * year, picture crop values, haplogroups, test flags and id strings for mother, father and spouse.
 */
using System.Security.Cryptography;
using System.Numerics;
using SQLite;

namespace DatabaseCore
{
    public class FTDNA_Tree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string treeId { get; set; }
        public string personKitNum { get; set; }
        public string personKitNumDirty { get; set; }
        public string contactId { get; set; }
        public string person_prefix { get; set; }
        public string person_firstName { get; set; }
        public string person_middleName { get; set; }
        public string person_lastName { get; set; }
        public string person_suffix { get; set; }
        public string person_gender { get; set; }
        /// <summary>
        /// The birth date is split into three text columns, so ordering by date means combining and
        /// converting them; as text, "12" sorts before "9".
        /// </summary>
        public string person_birthDay { get; set; }
        public string person_birthMonth { get; set; }
        public string person_birthYear { get; set; }
        public string person_birthPlace { get; set; }
        public string person_living { get; set; }
        public string person_deathDay { get; set; }
        public string person_deathMonth { get; set; }
        public string person_deathYear { get; set; }
        public string person_deathPlace { get; set; }
        public string person_email { get; set; }
        public string person_location { get; set; }
        public string person_story { get; set; }
        public string person_pictureUrl { get; set; }
        public string person_newPictureId { get; set; }
        public string person_pictureCropX { get; set; }
        public string person_pictureCropY { get; set; }
        public string person_pictureCropW { get; set; }
        public string person_pictureCropH { get; set; }
        public string person_hasSurnamesChanged { get; set; }
        public string person_surnames { get; set; }
        public string paternalAncestor { get; set; }
        public string maternalAncestor { get; set; }
        public string imageFile { get; set; }

        public string notes { get; set; }

        /// <summary>
        /// Parent and spouse links are plain id strings with no declared foreign key, so a link can
        /// name a person who is not in the table.
        /// </summary>
        public string motherId { get; set; }
        public string fatherId { get; set; }
        public string spouseId { get; set; }
        /// <summary>
        /// Text like the rest, so generation "10" sorts before "2" unless cast to an integer.
        /// </summary>
        public string generation { get; set; }
        public string dependsOnId { get; set; }
        /// <summary>
        /// Flags like this one are strings, so their stored spelling decides any comparison, and no
        /// boolean type limits their values.
        /// </summary>
        public string isTreeOwner { get; set; }
        public string isFamilyPedigree { get; set; }
        public string yHaploGroup { get; set; }
        public string mtHaploGroup { get; set; }
        public string hasFamilyFinder { get; set; }

        public string isFamilyFinderMatch { get; set; }

        public string hasYTest { get; set; }
        public string isyTestMatch { get; set; }
        public string duplicateOfId { get; set; }
        public string yTestName { get; set; }
        public string hasMtTest { get; set; }
        public string isMtTestMatch { get; set; }
        public string mtMatchTest { get; set; }
        public string isMatch { get; set; }
        public string isLinked { get; set; }
        public string privacyLevel { get; set; }
        public string isInspectable { get; set; }
        public string sendLinkNotification { get; set; }
        public string created_date { get; set; }
    }
}
