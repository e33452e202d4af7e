/*
 * Shared members for the partial DBManager: an error list, server and user fields, and read-all
 * queries over the MyHeritage tables through dbConnection. It also holds static state that every
 * instance shares: a one-slot write semaphore with an AsyncLocal flag for the current async flow,
 * a per-path schema-verified memo, and a table of critical tables. Each critical-table entry lists
 * required columns and a repair delegate. The nested row types receive SQLite-net query results
 * mapped by name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using SQLite;

namespace DatabaseCore
{
	public partial class DBManager
	{
		/// <summary>
		/// Get-only and created empty, so callers add to this one list instead of replacing it.
		/// </summary>
		public List<string> ErrorMessages { get; } = [];
		public string ServerURL = "http://dev.server.example"; // Address of the server
		public string Username = string.Empty;


		/// <summary>
		/// Returns every DNA_Kits row whose company column equals the fixed literal; the
		/// interpolated string has no placeholders, so nothing is injected.
		/// </summary>
		public async Task<List<DNA_Kits>> SPMHDNAKit()
		{
			var mySQL = $"select * from DNA_Kits where company = 'MyHeritage'";
			return await dbConnection.QueryAsync<DNA_Kits>(mySQL);
		}

		/// <summary>
		/// The SPMH methods return whole tables unfiltered, in whatever order SQLite yields the
		/// rows.
		/// </summary>
		public async Task<List<MH_Match>> SPMHMatch()
		{
			var mySQL = $"select * from MH_Match";
			return await dbConnection.QueryAsync<MH_Match>(mySQL);
		}

		public async Task<List<MH_ICW>> SPMHICW()
		{
			var mySQL = $"select * from MH_ICW";
			return await dbConnection.QueryAsync<MH_ICW>(mySQL);
		}

		public async Task<List<MH_Chromo>> SPMHChromo()
		{
			var mySQL = $"select * from MH_Chromo";
			return await dbConnection.QueryAsync<MH_Chromo>(mySQL);
		}

		public async Task<List<MH_Ancestors>> SPMHAncestors()
		{
			var mySQL = $"select * from MH_Ancestors";
			return await dbConnection.QueryAsync<MH_Ancestors>(mySQL);
		}

		public async Task<List<MH_Tree>> SPMHTree()
		{
			var mySQL = $"select * from MH_Tree";
			return await dbConnection.QueryAsync<MH_Tree>(mySQL);
		}

		public async Task<List<MH_Triangulate>> SPMHTriangulate()
		{
			var mySQL = $"select * from MH_Triangulate";
			return await dbConnection.QueryAsync<MH_Triangulate>(mySQL);
		}

		/// <summary>
		/// Carries the outcome of a rebuild; TableReport starts empty and is get-only, and row
		/// counts are long so large totals do not overflow int.
		/// </summary>
		public sealed class RebuildResult
		{
			public bool Success { get; set; }
			public string Message { get; set; }
			public string NewDatabasePath { get; set; }
			public List<string> TableReport { get; } = [];
			public long RowsCopied { get; set; }
			public long RowsLost { get; set; }
			public int TablesUnverified { get; set; }
		}

		// Raw sqlite_master row. SQLite-net maps the columns onto these
		// properties by name.
		private class SchemaRow
		{
			public string type { get; set; }
			public string name { get; set; }
			public string sql { get; set; }
		}

		private static readonly object _dbLock = new object();

		// Process-wide serialization gate for every database write.
		// AsyncLocal marks whether the current execution flow holds it.
		private static readonly SemaphoreSlim _dbWriteGate = new SemaphoreSlim(1, 1);
		/// <summary>
		/// SemaphoreSlim is not reentrant, so a second wait in a flow that already holds the single
		/// slot would block forever; this flag, which defaults to false and flows across awaits,
		/// lets that flow tell it already holds the gate.
		/// </summary>
		private static readonly AsyncLocal<bool> _inWriteGate = new AsyncLocal<bool>();

		// Memoizes a successful schema repair per database path for this
		// process.
		private static readonly ConcurrentDictionary<string, bool> _schemaVerifiedPaths =
			new ConcurrentDictionary<string, bool>();

		/// <summary>
		/// Each of the twenty entries pairs a table with required column names (an empty array
		/// names none) and a delegate calling SQLite-net CreateTableAsync, which creates a missing
		/// table or adds columns the mapped type declares but the table lacks.
		/// </summary>
		private static readonly (string Table, string[] Columns,
			Func<SQLiteAsyncConnection, Task> Fix)[] CriticalSchema =
			[
				("DNA_Kits", ["role"],
					c => c.CreateTableAsync<DNA_Kits>()),
				("Ancestry_matchGroups", ["commonAncestor", "percentDna"],
					c => c.CreateTableAsync<Ancestry_matchGroups>()),
				("Ancestry_MatchProfile", [],
					c => c.CreateTableAsync<Ancestry_MatchProfile>()),
				("Ancestry_RelationshipPredictions", [],
					c => c.CreateTableAsync<Ancestry_RelationshipPredictions>()),
				("FTDNA_Matches2", [],
					c => c.CreateTableAsync<FTDNA_Matches2>()),
				("FTDNA_Chromo2", [],
					c => c.CreateTableAsync<FTDNA_Chromo2>()),
				("FTDNA_ICW2", ["sharedCentimorgans"],
					c => c.CreateTableAsync<FTDNA_ICW2>()),
				("MeAnd23W_Matches", [],
					c => c.CreateTableAsync<MeAnd23W_Matches>()),
				("MeAnd23W_Relatives", ["TreeNodeId", "Initials", "AboutMe", "GenotypeStatus"],
					c => c.CreateTableAsync<MeAnd23W_Relatives>()),
				("MeAnd23W_ICW", [],
					c => c.CreateTableAsync<MeAnd23W_ICW>()),
				("MH_Match", [],
					c => c.CreateTableAsync<MH_Match>()),
				("MH_Chromo", [],
					c => c.CreateTableAsync<MH_Chromo>()),
				("MH_ICW", [],
					c => c.CreateTableAsync<MH_ICW>()),
				("GM_Match", [],
					c => c.CreateTableAsync<GM_Match>()),
				("GM_Segment", [],
					c => c.CreateTableAsync<GM_Segment>()),
				("GM_ICW", [],
					c => c.CreateTableAsync<GM_ICW>()),
				("LivingDNA_Matches", [],
					c => c.CreateTableAsync<LivingDNA_Matches>()),
				("LivingDNA_Segments", [],
					c => c.CreateTableAsync<LivingDNA_Segments>()),
				("Genomelink_Matches", [],
					c => c.CreateTableAsync<Genomelink_Matches>()),
				("Genomelink_ICW", [],
					c => c.CreateTableAsync<Genomelink_ICW>()),
			];

		// Escape a single string for embedding inside a SQLite single-quoted
		// literal. Double any embedded single quote.
		internal static string EscapeSqlString(string s)
		{
			// Null yields an empty string; for example O'Brien becomes O''Brien.
			return (s ?? string.Empty).Replace("'", "''");
		}

		/// <summary>
		/// SQLite-net maps by name, so queries filling this or IcwSharedCmRow must alias their
		/// result columns to Guid and Cm.
		/// </summary>
		private class IcwGuidRow
		{
			public string Guid { get; set; }
		}

		private class IcwSharedCmRow
		{
			public string Guid { get; set; }
			public decimal Cm { get; set; }
		}
	}
}
