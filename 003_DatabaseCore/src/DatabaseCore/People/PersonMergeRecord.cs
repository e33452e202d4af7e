/*
 * Holds one merge-history entry and builds its display text, which depends on whether the merge
 * can be undone.
 */
namespace DatabaseCore.People
{
    public class PersonMergeRecord
    {
        public long MergeId { get; set; }
        public string MergedName { get; set; } = "";
        public string MergedDate { get; set; }
        public string Method { get; set; } = "";
        public bool CanUndo { get; set; } = true;

        public string Display
        {
            get
            {
                if (CanUndo)
                {
                    // Undoable merges show the name, plus "(merged D)" when a date D is set.
                    return string.IsNullOrEmpty(MergedDate)
                        ? MergedName
                        : $"{MergedName} (merged {MergedDate})";
                }
                // Example: name "Ann", no date gives "Ann (Merged in GDAT)"; blank name with date
                // "D" gives "a person merged in GDAT (D)", since Trim removes the leading space
                // Join leaves.
                var name = string.IsNullOrWhiteSpace(MergedName) ? "a person merged in GDAT" : MergedName;
                var status = string.IsNullOrWhiteSpace(MergedName) ? "" : "Merged in GDAT";
                var date = string.IsNullOrEmpty(MergedDate) ? "" : MergedDate;
                var info = string.Join(" ", status, date).Trim();
                return info.Length == 0 ? name : $"{name} ({info})";
            }
        }
    }
}
