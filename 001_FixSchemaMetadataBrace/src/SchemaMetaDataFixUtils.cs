/*
 * Backs up, compares and repairs the JSON metadata stored in SysSchema. The backup path registers
 * a SysSchemaBackup entity schema once per instance, creates its table and copies the entity
 * schema rows into it. GetNotChangedSchemaUIds later compares the current rows of the current
 * workspace against that copy. The repair path finds metadata that fails to parse but does parse
 * once a closing brace is appended, and it writes that text back. Write commands go through
 * ExecuteWithLogging, and all steps report to the shared static "Operation" logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Terrasoft.Common;
using Terrasoft.Core;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;

namespace FixSchemaMetadataBrace
{
	public class SchemaMetaDataFixUtils
	{

		#region Constructors: Public

		public SchemaMetaDataFixUtils(UserConnection userConnection)
		{
			_userConnection = userConnection;
			// Lazy means the backup schema is looked up or added to the entity schema manager only
			// on first use of BackupSchema.
			_backupSchema = new Lazy<SysSchemaBackupSchema>(SetupSysSchemaBackupSchema);
		}

		#endregion

		#region Properties: Public

		public SysSchemaBackupSchema BackupSchema => _backupSchema.Value;

		#endregion

		#region Methods: Public

		/// <summary>
		/// The backup table must already exist, so CreateBackupTable runs first. Only rows whose
		/// ManagerName equals the entity schema manager's name are copied. The logged count covers
		/// every row in the backup table, not only the rows this call inserted.
		/// </summary>
		public void BackupRecords()
		{
			Select selectQuery = new Select(_userConnection)
				.Column("Id").As("Id")
				.Column("UId").As("UId")
				.Column("MetaData").As("MetaData")
				.Column("ParentId").As("ParentId")
				.Column("SysPackageId").As("SysPackageId")
				.From("SysSchema")
				.Where("ManagerName").IsEqual(Column.Parameter(_userConnection.EntitySchemaManager.Name)) as Select;

			ExecuteWithLogging(new InsertSelect(_userConnection)
				.Into(BackupSchema.Name)
				.Set(new []{"Id", "UId", "MetaData", "ParentId", "SysPackageId"})
				.FromSelect(selectQuery));

			int count = new Select(_userConnection)
				.Column(Func.Count("Id"))
				.From(BackupSchema.Name).ExecuteScalar<int>();

			OperationLog.Info($"Backup saved for: {count} schemas.");
		}

		public void CreateBackupTable()
		{
			StringBuilder builder = new StringBuilder();
			// The DB engine builds the CREATE statement from the backup entity schema, so the
			// table gets the columns defined by SysSchemaSchema.
			_userConnection.DBEngine.BuildCreateEntitySchemaSqlText(builder, BackupSchema);
			string createSql = builder.ToString();
			CustomQuery customQuery = new CustomQuery(_userConnection, createSql);
			OperationLog.Info($"Creating backup table: {BackupSchema.Name}");
			ExecuteWithLogging(customQuery);
		}

		/// <summary>
		/// Accepts any command that can also render its SQL. On failure it logs the error and the
		/// SQL text, then rethrows with the original stack trace.
		/// </summary>
		public static void ExecuteWithLogging<T>(T query) where T: IDBCommand, ISqlGenerating
		{
			try
			{
				query.Execute();
			}
			catch (Exception ex)
			{
				OperationLog.ErrorFormat("Error while executing query.", ex);
				OperationLog.Debug($"Error query text: {query.GetSqlText()}");
				throw;
			}
		}

		/// <summary>
		/// Both lists are limited to the current workspace through the package's workspace. A UId
		/// found only in the current rows is skipped, so a new schema never counts as unchanged.
		/// ToDictionary throws if the backup holds two rows with the same UId for this workspace.
		/// </summary>
		public List<Guid> GetNotChangedSchemaUIds()
		{
			OperationLog.Info("Looking for not changed schemas");
			Dictionary<Guid, SysSchema> schemaBackup = GetSchemasInCurrentWorkspace(BackupSchema, _userConnection.Workspace.Id)
				.ToDictionary(s => s.UId, s => s);
			List<SysSchema> currentSchemas = GetSchemasInCurrentWorkspace(SysSchemaSchema, _userConnection.Workspace.Id,
				_userConnection.EntitySchemaManager.Name);

			List<Guid> notChangedSchemas = new List<Guid>();
			foreach (var schema in currentSchemas)
			{
				Guid uId = schema.UId;
				if (!schemaBackup.ContainsKey(uId))
				{
					continue;
				}

				SysSchema oldSchema = schemaBackup[uId];

				if (!IsChanged(oldSchema, schema))
				{
					notChangedSchemas.Add(uId);
				}
			}

			OperationLog.Info($"Not changed schema count: {notChangedSchemas.Count}");
			return notChangedSchemas;
		}

		#endregion

		#region Properties: Private

		private EntitySchema SysSchemaSchema
			=> _userConnection.SystemEntitySchemaManager.GetInstanceByName("SysSchema");

		#endregion

		#region Methods: Private

		/// <summary>
		/// The strict parse runs first. If it fails, the parse is retried with one closing brace
		/// appended: for example, {"a":1 fails alone but parses as {"a":1}. If the retry also
		/// fails, the first exception is rethrown.
		/// </summary>
		private JObject SafeDeserialize(string json)
		{
			try
			{
				return JObject.Parse(json);
			}
			catch (JsonException ex)
			{
				try
				{
					return JObject.Parse(json + '}');
				}
				catch (JsonException)
				{
					throw ex;
				}
			}
		}

		private string GetMetaDataText(SysSchema schema)
		{
			return new StreamReader(schema.MetaData).ReadToEnd();
		}

		/// <summary>
		/// A change of parent alone counts as a change. For root schemas (empty ParentId), both
		/// texts are compared as parsed JSON, so a missing final brace or different formatting does
		/// not count. For child schemas, the raw text must match exactly.
		/// </summary>
		private bool IsChanged(SysSchema oldSchema, SysSchema newSchema)
		{
			if (oldSchema.ParentId != newSchema.ParentId)
			{
				return true;
			}

			string oldContent = GetMetaDataText(oldSchema);
			string newContent = GetMetaDataText(newSchema);
			
			if (oldSchema.ParentId == Guid.Empty)
			{
				JObject oldObject = SafeDeserialize(oldContent);
				JObject newObject = SafeDeserialize(newContent);
				return !JToken.DeepEquals(oldObject, newObject);
			}
			return !oldContent.Equals(newContent);
		}

		/// <summary>
		/// An instance already registered under the fixed UId is reused. Otherwise a new schema is
		/// created, wrapped in a manager item and added to the manager, so later queries can
		/// resolve it by name.
		/// </summary>
		private SysSchemaBackupSchema SetupSysSchemaBackupSchema()
		{
			EntitySchema instanceByUId = _userConnection.EntitySchemaManager.FindInstanceByUId(BackupSchemaUId);
			if (instanceByUId != null)
			{
				return (SysSchemaBackupSchema)instanceByUId;
			}
			
			var item = new EntitySchemaManagerItem(_userConnection.EntitySchemaManager);
			SysSchemaBackupSchema backupSchema = new SysSchemaBackupSchema(_userConnection.EntitySchemaManager)
			{
				Name = BackupSchemaName,
				UId = BackupSchemaUId,
				RealUId = BackupSchemaUId
			};
			item.Assign(backupSchema);
			item.Instance = backupSchema;
			_userConnection.EntitySchemaManager.Add(item);
			return backupSchema;
		}

		/// <summary>
		/// Selects UId, MetaData, Parent and Name plus the primary key, without localization or
		/// admin rights. The workspace and manager filters are added only when those values are
		/// given. The caller's action can add more filters before the query runs.
		/// </summary>
		private List<SysSchema> GetSchemasInCurrentWorkspace(EntitySchema table, Guid? workspaceId = null, 
			string managerName = null, Action<EntitySchemaQuery> action = null)
		{
			EntitySchemaQuery query = new EntitySchemaQuery(table);
			query.PrimaryQueryColumn.IsAlwaysSelect = true;
			query.AddColumn("UId");
			query.AddColumn("MetaData");
			query.AddColumn("Parent");
			query.AddColumn("Name");
			query.IgnoreDisplayValues = true;
			query.UseAdminRights = false;
			query.UseLocalization = false;
			if (!workspaceId.IsNullOrEmpty())
			{
				query.Filters.Add(query.CreateFilterWithParameters(
					FilterComparisonType.Equal,
					"SysPackage.SysWorkspace",
					workspaceId));
			}

			if (managerName.IsNotNullOrWhiteSpace())
			{
				query.Filters.Add(query.CreateFilterWithParameters(
					FilterComparisonType.Equal,
					"ManagerName",
					managerName));
			}

			action?.Invoke(query);
			return query.GetEntityCollection(_userConnection).Cast<SysSchema>().ToList();
		}
		#endregion

		#region Methods: Public
		/// <summary>
		/// No workspace filter is applied here. The OR group keeps rows that belong to another
		/// manager or that have no parent. Each row whose metadata fails to parse is retried with a
		/// newline and a closing brace appended. Only rows that parse after that are returned, as
		/// (row Id, fixed text). Rows broken in other ways are left out.
		/// </summary>
		public List<Tuple<Guid, string>> GetSchemasToFix()
		{
			OperationLog.Info("Loading schemas meta data.");
			List<SysSchema> schemas = GetSchemasInCurrentWorkspace(SysSchemaSchema, action: query =>
				{
					EntitySchemaQueryFilterCollection filterCollection =
						new EntitySchemaQueryFilterCollection(query)
						{
							LogicalOperation = LogicalOperationStrict.Or
						};
					query.Filters.Add(filterCollection);
					filterCollection.Add(query.CreateFilterWithParameters(
						FilterComparisonType.NotEqual,
						"ManagerName",
						_userConnection.EntitySchemaManager.Name));
					filterCollection.Add(query.CreateIsNullFilter("Parent"));
				});
			OperationLog.Info($"Meta data for {schemas.Count} items loaded.");

			OperationLog.Info("Searching for meta data without brace.");
			var schemasInfo = new List<Tuple<Guid, string>>();
			foreach (SysSchema schema in schemas)
			{
				string jsonContent = GetMetaDataText(schema);
				try
				{
					JsonConvert.DeserializeObject(jsonContent);
				}
				catch (JsonException)
				{
					try
					{
						string fixedContent = jsonContent + Environment.NewLine + '}';
						JsonConvert.DeserializeObject(fixedContent);
						schemasInfo.Add(Tuple.Create(schema.PrimaryColumnValue, fixedContent));
						OperationLog.Debug($"Schema {schema.Name} is broken");
					}
					catch (JsonException)
					{
						//ignore, we just didn't fix content.
					}
				}
			}

			OperationLog.Info($"Found {schemasInfo.Count} meta data items without brace.");
			return schemasInfo;
		}

		/// <summary>
		/// Each fixed text is written as UTF-8 to a MemoryStream, which stays open after the writer
		/// is disposed, and is then rewound. It is passed as the MetaData parameter of an UPDATE by
		/// Id. An empty list skips the loop, so no division by zero happens.
		/// </summary>
		public void UpdateMetaData(List<Tuple<Guid, string>> schemasToFix)
		{
			OperationLog.Info("Fixing meta data");
			int percent = 0;
			int completed = 0;
			foreach (var schemaToFix in schemasToFix)
			{
				using (var stream = new MemoryStream())
				{
					using (StreamWriter streamWriter = new StreamWriter(stream, Encoding.UTF8, 16384, true))
					{
						streamWriter.Write(schemaToFix.Item2);
					}
					stream.Position = 0;
					ExecuteWithLogging((Update)new Update(_userConnection, SysSchemaSchema.Name)
						.Set("MetaData", Column.Parameter(stream))
						.Where("Id").IsEqual(Column.Parameter(schemaToFix.Item1)));
				}

				completed++;
				int currentPercent = (completed * 100) / schemasToFix.Count;
				// A progress line is logged only when progress exceeds the last logged value by
				// more than 9 points. With 30 items, item 4 gives 13% and is logged. The next log
				// comes at item 7, which gives 23%.
				if (currentPercent > percent + 9)
				{
					percent = currentPercent;
					OperationLog.Info($"{currentPercent}% completed");
				}
			}

			OperationLog.Info("All meta data fixed");
		}
		#endregion

		#region Fields: Private
		private readonly UserConnection _userConnection;
		private readonly Lazy<SysSchemaBackupSchema> _backupSchema;

		private static readonly string BackupSchemaName = "SysSchemaBackup";

		/// <summary>
		/// The fixed UId lets separate runs find the same backup schema in the manager.
		/// </summary>
		private static readonly Guid BackupSchemaUId = Guid.Parse("5ce95ee5-8f78-4607-82cd-e1b0e235c791");

		#endregion

		#region Fields: Public

		public static readonly ILog OperationLog = LogManager.GetLogger("Operation");

		#endregion
	}
}
