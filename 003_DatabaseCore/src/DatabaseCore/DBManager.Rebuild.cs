using AlnoTro.Logging;
using Newtonsoft.Json;
using SQLite;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DatabaseCore
{
    public partial class DBManager
    {
        #region database rebuild
        /// <summary>
        /// Rebuilds the open database into a separate new file and never writes to the source.
        /// Success is set only after the new file has been renamed into place. Every other exit
        /// returns with Success false and an explanatory Message. The per-table results go into
        /// TableReport, RowsCopied, RowsLost and TablesUnverified.
        /// </summary>
        private async Task<RebuildResult> RebuildCoreAsync(IProgress<string> progress)
        {
            var result = new RebuildResult();

            var sourcePath = this.dbConnection?.DatabasePath;
            // A null connection, an empty path or a file that is gone all return early with
            // Success false.
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            {
                result.Message = "No open database to rebuild.";
                return result;
            }

            // ---- space check
            // A rebuild writes a complete second copy of the database. Estimate before touching
            // anything rather than failing half way through and leaving a truncated .partial behind.
            var sourceFile = new FileInfo(sourcePath);
            // Any exception while reading drive information, including from DriveInfo itself,
            // falls to the catch below and the rebuild continues.
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(sourcePath)));
                // ~1.2x rather than 2x: freelist pages are not copied, so the result is usually
                // smaller than the original.
                var needed = (long)(sourceFile.Length * 1.2);

                if (drive.AvailableFreeSpace < needed)
                {
                    // Dividing by 1048576 converts bytes to MB and rounds down, so a file under 1
                    // MB shows as 0 MB.
                    result.Message =
                        $"Not enough free space to rebuild. The database is {sourceFile.Length / 1048576} MB, " +
                        $"so about {needed / 1048576} MB is needed and only {drive.AvailableFreeSpace / 1048576} MB is free. " +
                        "Free some space, or move the database to a drive with more room, and try again.";
                    return result;
                }
            }
            catch (Exception spaceEx)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                    $"Could not check free space before rebuild: {spaceEx.Message}", "Database.RebuildSpaceCheck");
                // carry on — a failed space check is not a reason to refuse outright
            }
            

            var targetPath = BuildRebuildTargetPath(sourcePath);
            var partialPath = targetPath + ".partial";
            SQLiteAsyncConnection rebuildConnection = null;

            try
            {
                TryDelete(partialPath); // never build on top of a previous failed attempt

                // ---- read the schema
                // Tables are created first; indexes, views and triggers are created after the
                // data has been copied.
                progress?.Report("Reading the database structure...");
                // Rows with NULL sql, such as automatic indexes, are excluded, and so are internal
                // sqlite_ objects such as sqlite_sequence. SQLite recreates those on its own when
                // the tables are created.
                var schema = await this.dbConnection.QueryAsync<SchemaRow>(
                    "SELECT type, name, sql FROM sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%'");

                var tableSql = schema.Where(s => s.type == "table").ToList();
                var otherSql = schema.Where(s => s.type != "table").ToList();

                // ---- build the new database
                rebuildConnection = new SQLiteAsyncConnection(SqliteConnections.For(
                    partialPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true));

                foreach (var meta in tableSql)
                {
                    try
                    {
                        await rebuildConnection.ExecuteAsync(meta.sql);
                    }
                    catch (Exception tableEx)
                    {
                        // A table that cannot be created is only reported. Its copy below will
                        // then fail, and its row count will show the loss.
                        result.TableReport.Add($"{meta.name}: could not be created — {tableEx.Message}");
                    }
                }

                // The build connection is closed and nulled before the file is attached to the
                // source connection, so only one connection holds the file during the copy.
                // Nulling it also keeps the outer catch from closing it twice.
                await rebuildConnection.CloseAsync();
                rebuildConnection = null;

                // now carry data across, with the new file attached to the source connection
                progress?.Report("Copying data...");
                // Single quotes in the path are doubled so the path stays one valid SQL string
                // literal.
                await this.dbConnection.ExecuteAsync(
                    $"ATTACH DATABASE '{partialPath.Replace("'", "''")}' AS rebuild");

                try
                {
                    foreach (var meta in tableSql)
                    {
                        long? before = null;
                        try
                        {
                            before = await this.dbConnection.ExecuteScalarAsync<long>(
                                $"SELECT COUNT(*) FROM main.{Quote(meta.name)}");
                        }
                        catch (Exception countEx)
                        {
                            // We cannot count it, but the copy below may still succeed — record
                            // that we do not know the expected count rather than leaving 0, which
                            // would later look identical to "the source was genuinely empty" and
                            // let a failed attempt report full success.
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                                $"Rebuild could not count rows in {meta.name}: {countEx.Message}", "Database.RebuildCountFailed");
                        }
                        
                        progress?.Report($"Copying {meta.name}...");

                        long partial = 0;
                        try
                        {
                            // explicit column list would be safer against duplicate names, but it
                            // also bakes in the exact column set of the current schema version, so a
                            // database recovered from an older install would lose its newest columns.
                            // SELECT * keeps it generic; anything that trips on a duplicate column
                            // name simply fails that one table via the per-table handler below.
                            await this.dbConnection.ExecuteAsync(
                                $"INSERT INTO rebuild.{Quote(meta.name)} SELECT * FROM main.{Quote(meta.name)}");
                            partial = await this.dbConnection.ExecuteScalarAsync<long>(
                                $"SELECT COUNT(*) FROM rebuild.{Quote(meta.name)}");
                        }
                        catch (Exception tableEx)
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                                $"Rebuild could not copy table {meta.name}: {tableEx.Message}", "Database.RebuildTableFailed");

                            try
                            {
                                // The target is recounted rather than assumed empty, so RowsCopied
                                // reflects what actually landed in the new file.
                                partial = await this.dbConnection.ExecuteScalarAsync<long>(
                                    $"SELECT COUNT(*) FROM rebuild.{Quote(meta.name)}");
                            }
                            catch
                            {
                                // If even the target cannot be counted, the table is treated as
                                // having nothing recovered.
                                partial = 0;
                            }
                        }

                        result.RowsCopied += partial;

                        // Tables that could not be counted never contribute to RowsLost. They are
                        // tracked only through TablesUnverified.
                        if (!before.HasValue)
                        {
                            result.TablesUnverified++;
                            result.TableReport.Add(
                                $"{meta.name}: {partial:N0} rows recovered, but the original could not be read to compare — completeness unknown");
                        }
                        else
                        {
                            // For example, 1,000 rows before and 940 copied gives 60 missing,
                            // which is added to RowsLost. A zero or negative difference is
                            // reported as a full copy and adds nothing.
                            var missing = before.Value - partial;
                            if (missing > 0)
                            {
                                result.RowsLost += missing;
                                result.TableReport.Add($"{meta.name}: {partial:N0} of {before.Value:N0} rows recovered — {missing:N0} lost");
                            }
                            else
                            {
                                result.TableReport.Add($"{meta.name}: {partial:N0} rows");
                            }
                        }
                    }
                }
                finally
                {
                    // Always detach. Leaving the source database attached to a new one on a connection
                    // that might be reused is messy and hard to reason about.
                    try
                    {
                        // Errors from detaching are swallowed so that they cannot replace the
                        // outcome of the copy itself.
                        await this.dbConnection.ExecuteAsync("DETACH DATABASE rebuild");
                    }
                    catch
                    {
                    }
                }

                // ---- indexes and views, last
                // Doing this once at the end is far faster than maintaining them during the copy,
                // and a CREATE INDEX that fails because of damage should not invalidate table data
                // that has already been carried across successfully.
                progress?.Report("Rebuilding indexes and views...");
                rebuildConnection = new SQLiteAsyncConnection(SqliteConnections.For(
                    partialPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true));

                // Index, view and trigger failures are only reported. They neither stop the
                // rebuild nor discard the copied data.
                foreach (var meta in otherSql)
                {
                    try
                    {
                        await rebuildConnection.ExecuteAsync(meta.sql);
                    }
                    catch (Exception objEx)
                    {
                        result.TableReport.Add($"{meta.name} ({meta.type}): {objEx.Message}");
                    }
                }

                // verify the finished file before trusting it — a rebuild that produces a
                // further-damaged file must not be allowed to replace a merely damaged one.
                progress?.Report("Checking the rebuilt database...");
                var checkResult = await rebuildConnection.QueryScalarsAsync<string>("PRAGMA integrity_check");
                // A clean check returns a single "ok" row. Any other non-blank row describes a
                // problem.
                var rebuildIssues = checkResult.Where(r => !string.IsNullOrWhiteSpace(r))
                                        .Where(r => !string.Equals(r.Trim(), "ok", StringComparison.OrdinalIgnoreCase))
                                        .ToList();

                // The file is closed before File.Move, since the move can fail while a handle on
                // the file is still open.
                await rebuildConnection.CloseAsync();
                rebuildConnection = null;

                if (rebuildIssues.Count > 0)
                {
                    result.Message = "The rebuilt copy did not pass its integrity check, so it has been discarded. " +
                                     "Your current database is untouched.\n\n" + string.Join("; ", rebuildIssues.Take(5));
                    TryDelete(partialPath);
                    AppInsightsLogger.LogError(
                        new Exception(result.Message),
                        AppInsightsLogger.ServiceArea.Database, "Rebuilt database failed integrity check", "Database.RebuildVerifyFailed");
                    return result;
                }

                // ---- put the new file in place
                // A rename is preferred over copying or deleting-then-opening because on a single
                // volume it either happens completely or not at all — there is no window where the
                // file exists half way.
                Exception renameError = null;
                // There are at most five attempts, 200 ms apart. The delay also follows the last
                // failure, so about one second is spent waiting in all. File.Move without an
                // overwrite argument throws if targetPath already exists, so in that case every
                // attempt fails and the .partial file is kept.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        File.Move(partialPath, targetPath);
                        renameError = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        renameError = ex;
                        // another process may briefly hold the new file; wait and retry
                        await Task.Delay(200);
                    }
                }

                if (renameError != null)
                {
                    // Do NOT delete partialPath in this failure case: the .partial is the only good
                    // copy of the recovered data. Leave it in place and tell them where it is so a
                    // manual rename is possible.
                    AppInsightsLogger.LogError(renameError, AppInsightsLogger.ServiceArea.Database,
                        "Rebuilt database could not be renamed into place", "Database.RebuildRenameFailed");
                    
                    result.Message =
                        "The rebuild completed and the recovered data passed its integrity check, but the new file " +
                        "could not be renamed.\n\nIt has been left in place and nothing has been deleted. Close " +
                        "AlnoTro and rename it yourself:\n\n" + partialPath + "\n\n    to\n\n" + targetPath + "\n\n" +
                        "Your current database is untouched.";
                    return result;
                }

                // If we are in this block, rename worked.
                result.NewDatabasePath = targetPath;

                // Success is true even when rows were lost or tables were unverified. Callers need
                // to read RowsLost and TablesUnverified, not just Success.
                result.Success = true;
                // The combined case is tested first; otherwise only one of the two problems would
                // be reported.
                if (result.RowsLost > 0 && result.TablesUnverified > 0)
                {
                    result.Message =
                        $"Rebuild finished. {result.RowsCopied:N0} rows were recovered into a new database, " +
                        $"but {result.RowsLost:N0} could not be read and are missing, and a further " +
                        $"{result.TablesUnverified} table(s) could not be checked against the original.";
                }
                else if (result.RowsLost > 0)
                {
                    result.Message =
                        $"Rebuild finished. {result.RowsCopied:N0} rows were recovered into a new database, " +
                        $"but {result.RowsLost:N0} could not be read and are missing.";
                }
                else if (result.TablesUnverified > 0)
                {
                    result.Message =
                        $"Rebuild finished. {result.RowsCopied:N0} rows were recovered into a new database, but " +
                        $"{result.TablesUnverified} table(s) were too damaged to read in the original, so it cannot be " +
                        "confirmed that everything was recovered. Treat the result as incomplete and keep your current database.";
                }
                else
                {
                    result.Message = $"Rebuild finished. All {result.RowsCopied:N0} rows were recovered into a new database.";
                }

                // The completion is logged as a warning even when every row was recovered.
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                    $"Database rebuilt into a new file: {result.RowsCopied} rows copied, {result.RowsLost} lost, " +
                    $"{result.TablesUnverified} table(s) unverified",
                    "Database.RebuildCompleted");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "Database rebuild failed", "Database.RebuildFailed");
                // The rename-failure path returns before reaching here, so this delete never
                // removes a .partial file that passed its integrity check.
                result.Message = "The rebuild could not be completed. Your current database is untouched.\n\n" + ex.Message;

                try
                {
                    // This is non-null only if the failure happened while one of the two build
                    // connections was open.
                    if (rebuildConnection != null)
                    {
                        await rebuildConnection.CloseAsync();
                    }
                }
                catch
                {
                }

                TryDelete(partialPath);
            }

            return result;
        }
        #endregion database rebuild
    }
}
