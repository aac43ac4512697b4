// Stand-in for the platform's query builders and DB engine: each builds PostgreSQL text with quoted
// names and runs it through Npgsql, values always as parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using Npgsql;
using Terrasoft.Core.Entities;

namespace Terrasoft.Core.DB
{
	/// <summary>
	/// Each builder assembles PostgreSQL text with quoted names and runs it through Npgsql. Query
	/// keeps one WHERE condition, which each new Where replaces. Its parameter map takes names from
	/// one process-wide counter, so a Select merged into InsertSelect keeps its names distinct.
	/// Execute and ExecuteScalar open and close their own DBExecutor connection. ExecuteReader uses
	/// the caller's connection, which must stay open while the reader is in use. Null values go out
	/// as DBNull, and ExecuteScalar converts its result with Convert.ChangeType.
	/// </summary>
	public interface IDBCommand
	{
		int Execute();
	}

	public interface ISqlGenerating
	{
		string GetSqlText();
	}

	public class Column
	{
		public string SqlText { get; set; }

		public object Value { get; set; }

		public static Column Parameter(object value) => new Column { Value = value };
	}

	public static class Func
	{
		public static Column Count(string columnName) => new Column { SqlText = $"COUNT(\"{columnName}\")" };
	}

	public class QueryCondition
	{
		private readonly Query _query;
		private readonly string _columnName;

		public QueryCondition(Query query, string columnName)
		{
			_query = query;
			_columnName = columnName;
		}

		public Query IsEqual(Column value)
		{
			_query.Condition = $" WHERE \"{_columnName}\" = {_query.AddParameter(value.Value)}";
			return _query;
		}
	}

	public abstract class Query : IDBCommand, ISqlGenerating
	{
		private static int _parameterCount;

		protected Query(UserConnection userConnection)
		{
			UserConnection = userConnection;
		}

		protected UserConnection UserConnection { get; }

		public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

		public string Condition { get; set; } = string.Empty;

		public string AddParameter(object value)
		{
			string name = "@P" + Interlocked.Increment(ref _parameterCount);
			Parameters[name] = value;
			return name;
		}

		public QueryCondition Where(string columnName) => new QueryCondition(this, columnName);

		public abstract string GetSqlText();

		public int Execute()
		{
			using (DBExecutor dbExecutor = UserConnection.EnsureDBConnection())
			{
				return dbExecutor.CreateCommand(GetSqlText(), Parameters).ExecuteNonQuery();
			}
		}
	}

	public class Select : Query
	{
		private readonly List<string> _columns = new List<string>();
		private string _sourceName;

		public Select(UserConnection userConnection) : base(userConnection)
		{
		}

		public Select Column(string columnName)
		{
			_columns.Add($"\"{columnName}\"");
			return this;
		}

		public Select Column(Column column)
		{
			_columns.Add(column.SqlText);
			return this;
		}

		public Select As(string alias)
		{
			_columns[_columns.Count - 1] += $" AS \"{alias}\"";
			return this;
		}

		public Select From(string sourceName)
		{
			_sourceName = sourceName;
			return this;
		}

		public override string GetSqlText() => $"SELECT {string.Join(", ", _columns)} FROM \"{_sourceName}\"{Condition}";

		public T ExecuteScalar<T>()
		{
			using (DBExecutor dbExecutor = UserConnection.EnsureDBConnection())
			{
				return (T)Convert.ChangeType(dbExecutor.CreateCommand(GetSqlText(), Parameters).ExecuteScalar(), typeof(T));
			}
		}

		public IDataReader ExecuteReader(DBExecutor dbExecutor) =>
			dbExecutor.CreateCommand(GetSqlText(), Parameters).ExecuteReader();
	}

	public class InsertSelect : Query
	{
		private string _targetName;
		private string[] _columnNames;
		private Select _select;

		public InsertSelect(UserConnection userConnection) : base(userConnection)
		{
		}

		public InsertSelect Into(string targetName)
		{
			_targetName = targetName;
			return this;
		}

		public InsertSelect Set(string[] columnNames)
		{
			_columnNames = columnNames;
			return this;
		}

		public InsertSelect FromSelect(Select select)
		{
			_select = select;
			foreach (KeyValuePair<string, object> parameter in select.Parameters)
			{
				Parameters[parameter.Key] = parameter.Value;
			}
			return this;
		}

		public override string GetSqlText() =>
			$"INSERT INTO \"{_targetName}\" (\"{string.Join("\", \"", _columnNames)}\") {_select.GetSqlText()}";
	}

	public class Update : Query
	{
		private readonly string _targetName;
		private readonly List<string> _assignments = new List<string>();

		public Update(UserConnection userConnection, string schemaName) : base(userConnection)
		{
			_targetName = schemaName;
		}

		public Update Set(string columnName, Column value)
		{
			_assignments.Add($"\"{columnName}\" = {AddParameter(value.Value)}");
			return this;
		}

		public override string GetSqlText() => $"UPDATE \"{_targetName}\" SET {string.Join(", ", _assignments)}{Condition}";
	}

	public class CustomQuery : Query
	{
		private readonly string _sqlText;

		public CustomQuery(UserConnection userConnection, string sqlText) : base(userConnection)
		{
			_sqlText = sqlText;
		}

		public override string GetSqlText() => _sqlText;
	}

	public class DBExecutor : IDisposable
	{
		private readonly NpgsqlConnection _connection;

		public DBExecutor(string connectionString)
		{
			_connection = new NpgsqlConnection(connectionString);
			_connection.Open();
		}

		public NpgsqlCommand CreateCommand(string sqlText, Dictionary<string, object> parameters)
		{
			var command = new NpgsqlCommand(sqlText, _connection);
			foreach (KeyValuePair<string, object> parameter in parameters)
			{
				command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
			}
			return command;
		}

		public void Dispose() => _connection.Dispose();
	}

	public class DBEngine
	{
		public void BuildCreateEntitySchemaSqlText(StringBuilder builder, EntitySchema schema)
		{
			IEnumerable<string> columns = schema.Columns.Select(c => $"\"{c.ColumnValueName}\" {c.SqlTypeName}");
			builder.Append($"CREATE TABLE \"{schema.Name}\" ({string.Join(", ", columns)})");
		}
	}
}
