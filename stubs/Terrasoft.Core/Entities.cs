// Stand-in for the platform's entity layer: schemas with their columns, the schema manager, and
// EntitySchemaQuery, which reads rows through lookup paths such as "SysPackage.SysWorkspace".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Terrasoft.Common;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.DB;

namespace Terrasoft.Core.Entities
{
	/// <summary>
	/// Schemas are named column lists, and the manager starts with only SysSchema and SysPackage,
	/// so a lookup path can reach no further. EntitySchemaQuery turns each dot in a path into a new
	/// LEFT JOIN under the next alias, and each use of a path adds a fresh join. For example,
	/// SysPackage.SysWorkspace from SysSchema joins SysPackage t1 on t1.Id = t0.SysPackageId and
	/// yields t1."SysWorkspaceId". Filters are combined with AND unless set to OR, and an empty
	/// collection gives TRUE. Each row read becomes an entity of the root schema, keyed by the
	/// returned column names, with NULL stored as null.
	/// </summary>
	public enum FilterComparisonType
	{
		Equal,
		NotEqual
	}

	public record EntitySchemaColumn(string Name, string SqlTypeName, string ReferenceSchemaName = null)
	{
		public string ColumnValueName => ReferenceSchemaName == null ? Name : Name + "Id";
	}

	public class EntitySchema
	{
		public EntitySchema(EntitySchemaManager schemaManager)
		{
			SchemaManager = schemaManager;
		}

		public EntitySchema(EntitySchema source)
		{
			SchemaManager = source.SchemaManager;
			Name = source.Name;
			UId = source.UId;
			RealUId = source.RealUId;
			Columns.AddRange(source.Columns);
		}

		public EntitySchemaManager SchemaManager { get; }

		public string Name { get; set; }

		public Guid UId { get; set; }

		public Guid RealUId { get; set; }

		public List<EntitySchemaColumn> Columns { get; } = new List<EntitySchemaColumn>();

		public virtual Entity CreateEntity() => new Entity();
	}

	public class EntitySchemaManagerItem
	{
		public EntitySchemaManagerItem(EntitySchemaManager manager)
		{
		}

		public Guid UId { get; private set; }

		public string Name { get; private set; }

		public EntitySchema Instance { get; set; }

		public void Assign(EntitySchema schema)
		{
			UId = schema.UId;
			Name = schema.Name;
		}
	}

	public class EntitySchemaManager
	{
		private readonly List<EntitySchemaManagerItem> _items = new List<EntitySchemaManagerItem>();

		public EntitySchemaManager()
		{
			var sysPackageSchema = new EntitySchema(this) { Name = "SysPackage" };
			sysPackageSchema.Columns.Add(new EntitySchemaColumn("SysWorkspace", "uuid", "SysWorkspace"));
			foreach (EntitySchema schema in new[] { new SysSchemaSchema(this), sysPackageSchema })
			{
				var item = new EntitySchemaManagerItem(this) { Instance = schema };
				item.Assign(schema);
				Add(item);
			}
		}

		public string Name => "EntitySchemaManager";

		public void Add(EntitySchemaManagerItem item) => _items.Add(item);

		public EntitySchema FindInstanceByUId(Guid uId) => _items.FirstOrDefault(i => i.UId == uId)?.Instance;

		public EntitySchema GetInstanceByName(string name) => _items.First(i => i.Name == name).Instance;
	}

	public class Entity
	{
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public Guid PrimaryColumnValue => (Guid)GetColumnValue("Id");

		public object GetColumnValue(string columnValueName) =>
			_values.TryGetValue(columnValueName, out object value) ? value : null;

		public void SetColumnValue(string columnValueName, object value) => _values[columnValueName] = value;
	}

	public interface IEntitySchemaQueryFilterItem
	{
		string GetSqlText();
	}

	public class EntitySchemaQueryFilter : IEntitySchemaQueryFilterItem
	{
		private readonly string _sqlText;

		public EntitySchemaQueryFilter(string sqlText)
		{
			_sqlText = sqlText;
		}

		public string GetSqlText() => _sqlText;
	}

	public class EntitySchemaQueryFilterCollection : List<IEntitySchemaQueryFilterItem>, IEntitySchemaQueryFilterItem
	{
		public EntitySchemaQueryFilterCollection(EntitySchemaQuery parentQuery)
		{
		}

		public LogicalOperationStrict LogicalOperation { get; set; } = LogicalOperationStrict.And;

		public string GetSqlText() => Count == 0
			? "TRUE"
			: "(" + string.Join($" {LogicalOperation.ToString().ToUpper()} ", this.Select(f => f.GetSqlText())) + ")";
	}

	public class EntitySchemaQueryColumn
	{
		public bool IsAlwaysSelect { get; set; }
	}

	public class EntitySchemaQuery
	{
		private readonly EntitySchema _rootSchema;
		private readonly List<string> _columns = new List<string>();
		private readonly List<string> _joins = new List<string>();
		private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

		public EntitySchemaQuery(EntitySchema rootSchema)
		{
			_rootSchema = rootSchema;
			Filters = new EntitySchemaQueryFilterCollection(this);
		}

		public EntitySchemaQueryColumn PrimaryQueryColumn { get; } = new EntitySchemaQueryColumn();

		public bool IgnoreDisplayValues { get; set; }

		public bool UseAdminRights { get; set; }

		public bool UseLocalization { get; set; }

		public EntitySchemaQueryFilterCollection Filters { get; }

		public void AddColumn(string path) => _columns.Add(GetColumnSqlText(path));

		public IEntitySchemaQueryFilterItem CreateFilterWithParameters(FilterComparisonType comparisonType,
			string path, object value)
		{
			string parameterName = "@P" + _parameters.Count;
			_parameters[parameterName] = value;
			string comparison = comparisonType == FilterComparisonType.Equal ? "=" : "<>";
			return new EntitySchemaQueryFilter($"{GetColumnSqlText(path)} {comparison} {parameterName}");
		}

		public IEntitySchemaQueryFilterItem CreateIsNullFilter(string path) =>
			new EntitySchemaQueryFilter($"{GetColumnSqlText(path)} IS NULL");

		public List<Entity> GetEntityCollection(UserConnection userConnection)
		{
			IEnumerable<string> columns = PrimaryQueryColumn.IsAlwaysSelect ? _columns.Prepend("t0.\"Id\"") : _columns;
			string sqlText = $"SELECT {string.Join(", ", columns)} FROM \"{_rootSchema.Name}\" t0{string.Concat(_joins)}" +
				$" WHERE {Filters.GetSqlText()}";
			var entities = new List<Entity>();
			using (DBExecutor dbExecutor = userConnection.EnsureDBConnection())
			using (IDataReader reader = dbExecutor.CreateCommand(sqlText, _parameters).ExecuteReader())
			{
				while (reader.Read())
				{
					Entity entity = _rootSchema.CreateEntity();
					for (int i = 0; i < reader.FieldCount; i++)
					{
						entity.SetColumnValue(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
					}
					entities.Add(entity);
				}
			}
			return entities;
		}

		private string GetColumnSqlText(string path)
		{
			EntitySchema schema = _rootSchema;
			string alias = "t0";
			EntitySchemaColumn column = null;
			foreach (string columnName in path.Split('.'))
			{
				if (column != null)
				{
					string joinAlias = "t" + (_joins.Count + 1);
					_joins.Add($" LEFT JOIN \"{column.ReferenceSchemaName}\" {joinAlias}" +
						$" ON {joinAlias}.\"Id\" = {alias}.\"{column.ColumnValueName}\"");
					schema = schema.SchemaManager.GetInstanceByName(column.ReferenceSchemaName);
					alias = joinAlias;
				}
				column = schema.Columns.First(c => c.Name == columnName);
			}
			return $"{alias}.\"{column.ColumnValueName}\"";
		}
	}
}
