/*
 * Runs the package jobs against a throwaway PostgreSQL database for each test. Each database is
 * built from schema.sql plus a Default package and an Other workspace with its own package. The
 * tests then check log messages, console output and stored rows. Logging goes to one static
 * capturing adapter that each test clears, and the console goes into a writer the test owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Logging;
using Common.Logging.Simple;
using FixSchemaMetadataBrace;
using Newtonsoft.Json;
using Npgsql;
using Terrasoft.Core;
using Xunit;

namespace Tests
{
	// Each test fills a database of its own and runs a job through AppConnection as stubs/Host does.
	public class JobTests : IDisposable
	{
		private static readonly CapturingLoggerFactoryAdapter Log = new CapturingLoggerFactoryAdapter();
		/// <summary>
		/// Hyphen-free Guid text keeps the name a valid unquoted identifier for CREATE DATABASE and
		/// DROP DATABASE.
		/// </summary>
		private readonly string _databaseName = "test_" + Guid.NewGuid().ToString("N");
		private readonly NpgsqlConnectionStringBuilder _connectionString = new NpgsqlConnectionStringBuilder(
			Environment.GetEnvironmentVariable("PLATFORM_DB") ?? "Host=localhost;Username=postgres;Password=postgres");
		private readonly Guid _packageId = Guid.NewGuid();
		private readonly Guid _otherPackageId = Guid.NewGuid();
		private readonly StringWriter _console = new StringWriter();
		private readonly AppConnection _appConnection;

		static JobTests()
		{
			LogManager.Adapter = Log;
		}

		public JobTests()
		{
			// CREATE DATABASE must run while connected to another database, so the builder points
			// at postgres first and only then at the new one.
			_connectionString.Database = "postgres";
			Sql($"CREATE DATABASE {_databaseName}");
			_connectionString.Database = _databaseName;
			Sql(File.ReadAllText("schema.sql"));
			// The Other workspace reuses the other package's Guid as its Id, which lets the
			// package row below name it by repeating $1.
			Sql("INSERT INTO \"SysWorkspace\" VALUES ($1, $2)", _otherPackageId, "Other");
			// The Default package takes its workspace Id from the Default row, which schema.sql
			// must already hold.
			Sql("INSERT INTO \"SysPackage\" SELECT $1, $2, \"Id\" FROM \"SysWorkspace\" WHERE \"Name\" = $2", _packageId, "Default");
			Sql("INSERT INTO \"SysPackage\" VALUES ($1, $2, $1)", _otherPackageId, "Other");
			_appConnection = new AppConnection(_connectionString.ConnectionString, "Default");
			// The adapter is static and shared by every test, so events from earlier tests and
			// from setup are dropped here.
			Log.Clear();
			Console.SetOut(_console);
		}

		private IEnumerable<string> Messages => Log.LoggerEvents.Select(e => e.RenderedMessage);

		private IEnumerable<string> ConsoleLines => _console.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l);

		[Fact]
		public void SchemaBackupOperation_CopiesEntitySchemaRowsAndFailsOnceTheTableExists()
		{
			Guid parentId = AddSchema("Contact", "EntitySchemaManager", "{}");
			AddSchema("ContactExt", "EntitySchemaManager", "{\"a\": 1", parentId);
			AddSchema("Lead", "EntitySchemaManager", "{}", packageId: _otherPackageId);
			AddSchema("LeadProcess", "ProcessSchemaManager", "{}");
			var operation = new SchemaBackupOperation();
			operation.Execute(new UserConnection(_appConnection));
			// Only the three EntitySchemaManager rows are expected. These include the row in the
			// other workspace's package and the one whose MetaData lacks its brace, while the
			// process row is left out.
			Assert.Contains("Backup saved for: 3 schemas.", Messages);
			// IS NOT DISTINCT FROM lets rows with a null ParentId match, where = would leave them
			// out.
			Assert.Equal(3L, Sql("SELECT count(*) FROM \"SysSchemaBackup\" b JOIN \"SysSchema\" s ON b.\"Id\" = s.\"Id\"" +
				" AND b.\"UId\" = s.\"UId\" AND b.\"MetaData\" = s.\"MetaData\" AND b.\"SysPackageId\" = s.\"SysPackageId\"" +
				" AND b.\"ParentId\" IS NOT DISTINCT FROM s.\"ParentId\""));
			// The second run is expected to fail because SysSchemaBackup already exists, with the
			// failing CREATE TABLE text in the log.
			Assert.Throws<PostgresException>(() => operation.Execute(new UserConnection(_appConnection)));
			Assert.Contains(Messages, m => m.StartsWith("Error query text: CREATE TABLE \"SysSchemaBackup\""));
		}

		[Fact]
		public void TestExecute_AppendsTheBraceOnlyWhereItMakesMetaDataParse()
		{
			Guid parentId = AddSchema("Account", "EntitySchemaManager", "{\"a\": 1");
			AddSchema("LeadProcess", "ProcessSchemaManager", "{\"b\": 1", packageId: _otherPackageId);
			AddSchema("Contact", "EntitySchemaManager", "{\"c\": 1}");
			AddSchema("BrokenProcess", "ProcessSchemaManager", "{\"d\": [1");
			AddSchema("AccountExt", "EntitySchemaManager", "{\"e\": 1", parentId);
			new TestExecute().Execute(new UserConnection(_appConnection));
			// Two fixes are expected: Account, and LeadProcess in the other workspace's package.
			// Contact already parses, BrokenProcess keeps its open array, and AccountExt has a
			// parent.
			Assert.Contains("Found 2 meta data items without brace.", Messages);
			string[] names = { "Account", "LeadProcess", "Contact", "BrokenProcess", "AccountExt" };
			Assert.Equal(new[] { "{\"a\": 1\n}", "{\"b\": 1\n}", "{\"c\": 1}", "{\"d\": [1", "{\"e\": 1" },
				names.Select(GetMetaDataText));
		}

		[Fact]
		public void IgnoeBraceOnUpdateStructureDbStorage_KeepsOnlySchemasChangedSinceTheBackup()
		{
			Guid accountId = AddSchema("Account", "EntitySchemaManager", "{\"a\": 1");
			AddSchema("Contact", "EntitySchemaManager", "{\"c\": 1}");
			AddSchema("AccountExt", "EntitySchemaManager", "{\"e\": 1}", accountId);
			AddSchema("AccountCopyExt", "EntitySchemaManager", "{\"e\": 1}", accountId);
			AddSchema("Lead", "EntitySchemaManager", "{}");
			AddSchema("OtherLead", "EntitySchemaManager", "{}", packageId: _otherPackageId);
			new SchemaBackupOperation().Execute(new UserConnection(_appConnection));
			new SchemaRightBraceFixOperation().Execute(new UserConnection(_appConnection));
			Sql("UPDATE \"SysSchema\" SET \"MetaData\" = $1 WHERE \"Name\" = $2", Encoding.UTF8.GetBytes("{\"e\":1}"), "AccountCopyExt");
			Sql("UPDATE \"SysSchema\" SET \"MetaData\" = $1 WHERE \"Name\" = $2", Encoding.UTF8.GetBytes("{\"c\": 2}"), "Contact");
			Sql("UPDATE \"SysSchema\" SET \"ParentId\" = $1 WHERE \"Name\" = $2", accountId, "Lead");
			AddSchema("Opportunity", "EntitySchemaManager", "{}");
			UpdateDBStructure();
			// Account, whose only change since the backup is the appended brace, and the untouched
			// AccountExt are expected to drop out. Kept rows differ from the backup in whitespace,
			// content, parent or absence, or, like OtherLead, sit in the other workspace's
			// package.
			Assert.Equal(new[] { "AccountCopyExt", "Contact", "Lead", "Opportunity", "OtherLead" }
				.Select(n => "Updating DB structure of schema " + n), ConsoleLines);
		}

		[Fact]
		public void IgnoeBraceOnUpdateStructureDbStorage_FailsOnBackupMetaDataThatDoesNotParse()
		{
			AddSchema("Account", "EntitySchemaManager", "{\"a\": [1");
			new SchemaBackupOperation().Execute(new UserConnection(_appConnection));
			// Backed-up MetaData that is not valid JSON is expected to make the update throw a
			// Newtonsoft JSON exception.
			Assert.ThrowsAny<JsonException>(() => UpdateDBStructure());
		}

		[Fact]
		public void UpdateScenarioProcessLibUxImprovements_SavesEveryProcessOfTheWorkspace()
		{
			AddSchema("LeadProcess", "ProcessSchemaManager", "{}");
			AddSchema("SalesProcess", "ProcessSchemaManager", "{}");
			AddSchema("OtherProcess", "ProcessSchemaManager", "{}", packageId: _otherPackageId);
			AddSchema("Lead", "EntitySchemaManager", "{}");
			new UpdateScenarioProcessLibUxImprovements.UpdateScenarioProcessLibUxImprovements()
				.Execute(new UserConnection(_appConnection));
			// Only the two process rows in the Default package are expected; the other package's
			// process and the entity schema are not saved.
			Assert.Equal(new[] { "Synchronization data saved for process LeadProcess",
				"Synchronization data saved for process SalesProcess" }, ConsoleLines);
		}

		public void Dispose()
		{
			// Pooled connections would otherwise keep the test database open; WITH (FORCE) ends
			// any sessions still attached.
			NpgsqlConnection.ClearAllPools();
			_connectionString.Database = "postgres";
			Sql($"DROP DATABASE {_databaseName} WITH (FORCE)");
		}

		/// <summary>
		/// Unnamed parameters bind in order to $1, $2 and so on, and the result is the first column
		/// of the first row, or null when there is none.
		/// </summary>
		private object Sql(string sqlText, params object[] values)
		{
			using (var connection = new NpgsqlConnection(_connectionString.ConnectionString))
			{
				connection.Open();
				var command = new NpgsqlCommand(sqlText, connection);
				command.Parameters.AddRange(values.Select(v => new NpgsqlParameter { Value = v }).ToArray());
				return command.ExecuteScalar();
			}
		}

		/// <summary>
		/// Values follow the table's column order from schema.sql, with Id and UId both set to the
		/// new Guid. A missing parent goes out as DBNull, and a missing package defaults to the
		/// Default one.
		/// </summary>
		private Guid AddSchema(string name, string managerName, string metaData, Guid? parentId = null,
			Guid? packageId = null)
		{
			Guid id = Guid.NewGuid();
			Sql("INSERT INTO \"SysSchema\" VALUES ($1, $1, $2, $3, $4, $5, $6)", id, name, managerName,
				Encoding.UTF8.GetBytes(metaData), (object)parentId ?? DBNull.Value, packageId ?? _packageId);
			return id;
		}

		private string GetMetaDataText(string name) => new StreamReader(new MemoryStream(
			(byte[])Sql("SELECT \"MetaData\" FROM \"SysSchema\" WHERE \"Name\" = $1", name))).ReadToEnd();

		/// <summary>
		/// Runs the storage type through Host.Program.Run, which fills ModifiedSchemas with every
		/// EntitySchemaManager row before the update.
		/// </summary>
		private void UpdateDBStructure() => Host.Program.Run(_appConnection,
			"FixSchemaMetadataBrace.IgnoeBraceOnUpdateStructureDbStorage, FixSchemaMetadataBrace");
	}
}
