/*
 * Stores FTDNA kits and match rows. A kit is inserted only when no kit with the same username and
 * password exists. Match rows are replaced by delete-then-insert, carrying over the previous row's
 * icw_date, created_date and icw_tree so that those values survive a re-import. The Update methods
 * overwrite a row by its primary key.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoTro.Logging;

namespace DatabaseCore
{
    public partial class DBManager
    {
        public async Task AddFTDNA_kit(FTDNA_Kit obj)
        {
            // obj.username and obj.password must not be null, since Replace is called on them.
            var username = obj.username.Replace("\"", string.Empty);
            var password = obj.password.Replace("\"", string.Empty);

            try
            {
                string strSql = "select COUNT(*) from FTDNA_Kit where username=? and password=? limit 1";

                int intRows = await dbConnection.ExecuteScalarAsync<int>(strSql, obj.username, obj.password);
                // An existing kit is left as stored. Cancellation propagates, and other lookup
                // failures are logged before the insert runs.
                if (intRows > 0)
                {
                    // kit exists don't update
                    return;
                }
            }
            catch (OperationCanceledException oex)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
            }

            obj.loginUsername = Username;
            // New kits are tagged with the manager's Username and a sync value of "0".
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddFTDNA_matchitem(FTDNA_Matches obj)
        {
            // obj.Name must not be null, since Replace is called on it.
            var name = obj.Name.Replace("\"", string.Empty);
            try
            {
                string strSql = "select * from FTDNA_Matches where resultid1=? and resultid2=? limit 1";

                var list = await dbConnection.QueryAsync<FTDNA_Matches>(strSql, obj.resultId1, obj.resultId2);
                if (list.Count > 0)
                {
                    // The old row is deleted so the new object fully replaces it; the carried-over
                    // fields come from the row already read into list.
                    strSql = "delete from FTDNA_Matches where resultid1=? and resultid2=?";
                    await dbConnection.ExecuteAsync(strSql, obj.resultId1, obj.resultId2);
                    try
                    {
                        // Overwrites any incoming icw_date with the stored one, so a fresh import
                        // cannot clear it.
                        obj.icw_date = list[0].icw_date;
                    }
                    catch
                    {
                    }
                    try
                    {
                        obj.created_date = list[0].created_date;
                    }
                    catch
                    {
                    }
                    try
                    {
                        obj.icw_tree = list[0].icw_tree;

                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException oex)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
            }
            // Runs whether or not a row existed. If the lookup failed, nothing was deleted and the
            // insert goes ahead as is.
            await dbConnection.InsertAsync(obj);
        }





        public async Task AddFTDNA_matchitem2(FTDNA_Matches2 obj)
        {
            var name = obj.Name.Replace("\"", string.Empty);
            try
            {
                string strSql = "select * from FTDNA_Matches2 where eKit1=? and eKit2=? limit 1";

                // Same carry-over as AddFTDNA_matchitem, keyed on eKit1 and eKit2 in
                // FTDNA_Matches2.
                var list = await dbConnection.QueryAsync<FTDNA_Matches>(strSql, obj.eKit1, obj.eKit2);
                if (list.Count > 0)
                {
                    strSql = "delete from FTDNA_Matches2 where eKit1=? and eKit2=?";
                    await dbConnection.ExecuteAsync(strSql, obj.eKit1, obj.eKit2);
                    try
                    {
                        obj.icw_date = list[0].icw_date;
                    }
                    catch
                    {
                    }
                    try
                    {
                        obj.created_date = list[0].created_date;
                    }
                    catch
                    {
                    }
                    try
                    {
                        obj.icw_tree = list[0].icw_tree;

                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException oex)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
            }
            await dbConnection.InsertAsync(obj);
        }



        public async Task UpdateFTDNAMatch(FTDNA_Matches fm)
        {
            // UpdateAsync matches by primary key, so fm must carry the Id of a stored row.
            await dbConnection.UpdateAsync(fm);
        }

        public async Task UpdateFTDNAMatch2(FTDNA_Matches2 fm)
        {
            await dbConnection.UpdateAsync(fm);
        }


    }
}
