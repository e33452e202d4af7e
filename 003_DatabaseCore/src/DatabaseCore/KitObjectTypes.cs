/*
 * Defines an empty base class and four subclasses holding kit, surname, name and tree summaries. A
 * single collection or parameter typed as the base can therefore carry any of them, and a reader
 * must type-test each item to reach its fields. KSKit has the same property names and types as
 * DNA_KitSummary.
 */
using System;

namespace DatabaseCore
{
    public class KSType { }
    public class KSKit : KSType
    {
        public string? Company { get; set; }
        public string? KitIdentifier { get; set; }
        public string? KitName { get; set; }
        public int SurnameCount { get; set; }
        public int AncestorCount { get; set; }
        public int TreeCount { get; set; }
        public int MatchCount { get; set; }
        public int ICWCount { get; set; }
        public int ChromosomeCount { get; set; }
        public string? LastUpdated { get; set; }
    }
    public class KSSurname : KSType
    {
        public string? Surname { get; set; }
        public int NameCount { get; set; }
        public int TreeCount { get; set; }
    }
    public class KSName : KSType
    {
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public int TreeCount { get; set; }
        public string? TreeLink { get; set; }
        public string? MatchLink { get; set; }
        public string? BirthDateFmt { get; set; }
        public string? DeathDateFmt { get; set; }
        public string? BirthDate { get; set; }
        public string? DeathDate { get; set; }
        /// <summary>
        /// DateTime is non-nullable, so a missing birth or death date leaves DateTime.MinValue here
        /// while the string forms above may be null.
        /// </summary>
        public DateTime BirthDT { get; set; }
        public DateTime DeathDT { get; set; }
        public string? BirthPlace { get; set; }
        public string? DeathPlace { get; set; }
    }
    public class KSTree : KSType
    {
        /// <summary>
        /// NodeCount is text while cM is decimal, so ordering trees by size needs parsing NodeCount
        /// first.
        /// </summary>
        public string? NodeCount { get; set; }
        public string? TreeLink { get; set; }
        public string? MatchLink { get; set; }
        public string? TreeName { get; set; }
        public string? MatchName { get; set; }
        public decimal cM { get; set; }
    }
}
