/*
 * Holds one DNA match as display data: identifiers, shared and largest cM, segment count, several
 * relationship labels, tree and contact text, and tags. TagDisplay is derived from Tags on each
 * read.
 */
namespace DatabaseCore
{
    public class KSMatch : KSType
    {
        public string Id { get; set; }
        public string MatchId { get; set; }
        public string Name { get; set; }
        public decimal SharedCM { get; set; }
        public decimal LargestCM { get; set; }
        public int NumberOfSegments { get; set; }
        public string ActualRelationship { get; set; }
        public string CompanyRelationship { get; set; }
        public string CalculatedRelationship { get; set; }
        public string MatchBirthYear { get; set; }
        public string FamilyTree { get; set; }
        public string Contact { get; set; }
        public string Notes { get; set; }
        public string ChromoBrowser { get; set; }
        public string[] Tags { get; set; }
        /// <summary>
        /// Builds a new string on every get by appending each tag followed by Environment.NewLine.
        /// Tags {"A","B"} give "A", newline, "B", newline, ending in a line break, and null or
        /// empty Tags give an empty string.
        /// </summary>
        public string TagDisplay
        {
            get
            {
                string returnvalue = string.Empty;
                if (this.Tags != null)
                {
                    for (int i = 0; i < this.Tags.Length; i++)
                    {
                        returnvalue = returnvalue + this.Tags[i] + System.Environment.NewLine;
                    }
                }

                return returnvalue;
            }
        }
        public int TreeCount { get; set; }
        public string MatchLink { get; set; }
        public bool CanCompare { get; set; }
    }
}
