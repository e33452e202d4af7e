/*
 * Reads and updates DNA match rows through the shared dbConnection. The lookup method builds one
 * select whose filter and ordering depend on whether a name was given, and the sync method stamps
 * a single row with the current date.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace DatabaseCore
{
   public partial class DBManager
   {

        public async Task<List<KSMatch>> GetAncestryMatchDataForGuid(string guid, string surname, string given)
        {
            string filter = string.Empty;
            var args = new List<object>();
            // Either name switches to the tree join; a null or empty name becomes '', which the "?
            // in ('', ...)" test treats as matching any tree entry.
            if (!string.IsNullOrEmpty(surname) || !string.IsNullOrEmpty(given))
            {
                // Grouping per match and ordering by the count of distinct tree rows ranks first
                // the matches with the most trees that pass the name filter.
                filter = "join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = ? and ? in ('', replace(upper(t.Surname),'''','')) and ? in ('', replace(upper(t.Given),'.','')) group by m.matchTreeId, m.testGuid, m.matchGuid order by count(distinct t.Id) desc";
                args.Add(guid);
                // Both sides drop apostrophes after upper-casing, so "O'Neil" and "ONeil" both
                // compare as "ONEIL".
                args.Add((surname ?? string.Empty).ToUpper().Replace("'", ""));
                args.Add((given ?? string.Empty).ToUpper().Replace(".", ""));
            }
            else
            {
                // With no name, every match for the test is returned, highest shared centimorgans
                // first.
                filter = " where m.testguid = ? order by sharedCentimorgans desc";
                args.Add(guid);
            }

            // printf turns centimorgan values into one-decimal text, so 12.345 becomes "12.3"; the
            // left join keeps matches without a profile row, whose name then falls back to the
            // display name.
            var query = "select m.matchGuid as MatchId, m.Id, m.matchTreeNodeCount as TreeCount, printf('%.1f',m.sharedCentimorgans) as SharedCM, printf('%.1f',m.longestSegmentCentimorgans) as LargestCM, m.sharedSegment as NumberOfSegments, m.groupName as CompanyRelationship, m.matchTreeId as FamilyTree, m.note as Notes, 'https://www.alnotro.com/DGC/sharedcm.html?' || printf('%.1f',m.sharedCentimorgans) as CalculatedRelationship, coalesce(mp.matchName,m.matchTestDisplayName) as Name, 'https://www.ancestry.com/discoveryui-matches/compare/'||m.testGuid||'/with/'||m.matchGuid  as Contact, 'https://www.alnotro.com/DGC/sharedcm.html?' || printf('%.1f',m.sharedCentimorgans) as CalculatedRelationship, coalesce(mp.matchName,m.matchTestDisplayName) as Name, 'https://www.ancestry.com/discoveryui-matches/compare/'||m.testGuid||'/with/'||m.matchGuid as MatchLink from Ancestry_matchGroups m left join Ancestry_MatchProfile mp on mp.matchGuid = m.matchGuid " +filter;

            var matches = await dbConnection.QueryAsync<KSMatch>(query, args.ToArray());

            return matches;
        }

        public async Task AncestryMatchGF_Sync(int? id)
        {
            // The stamp is local time written as yyyy-MM-dd text.
            var query = $"update Ancestry_matchGroups set GF_Sync = '"+DateTime.Now.ToString("yyyy-MM-dd") +"' where Id = " + id.ToString();

            await dbConnection.ExecuteAsync(query);
        } 
   }
}
