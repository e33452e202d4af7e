/*
 * Plain holder of four public string fields describing one match.
 */
namespace DatabaseCore
{
    public class MatchItem
    {
        public string matchGuid;
        public string matchTreeId;
        public string matchTreeNodeCount;
        public string testGuid;
    
    }
}
