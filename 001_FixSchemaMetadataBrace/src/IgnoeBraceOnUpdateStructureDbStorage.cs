/*
 * Package database storage that keeps unchanged entity schemas out of the structure update. The
 * constructor subscribes a handler to BeforeUpdateDBStructure. Just before the update, the handler
 * compares current metadata with the backup table through SchemaMetaDataFixUtils. Every schema
 * that matches is then removed from the storage's ModifiedSchemas.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.Packages;

namespace FixSchemaMetadataBrace
{
	public class IgnoeBraceOnUpdateStructureDbStorage : PackageDBStorage
	{
		#region Constructors: Public

		public IgnoeBraceOnUpdateStructureDbStorage(AppConnection appConnection, Guid workspaceId) 
			: base(appConnection, workspaceId)
		{
			BeforeUpdateDBStructure += MarkNotChangedEntitySchemas;
		}

		#endregion

		#region Methods: Private

		private void MarkNotChangedEntitySchemas(object sender, PackageDBStorageEventArgs e)
		{
			PackageDBStorage storage = e.PackageDBStorage;
			SchemaMetaDataFixUtils backupUtils = new SchemaMetaDataFixUtils(SystemUserConnection);
			// Only UIds already present in ModifiedSchemas are affected, and each removal is
			// logged by schema name.
			foreach (Guid notChangedSchemaUId in backupUtils.GetNotChangedSchemaUIds())
			{
				if (storage.ModifiedSchemas.ContainsKey(notChangedSchemaUId))
				{
					SchemaDescriptor unchangedSchema = storage.ModifiedSchemas[notChangedSchemaUId];
					storage.ModifiedSchemas.Remove(notChangedSchemaUId);
					SchemaMetaDataFixUtils.OperationLog.Info($"Schema {unchangedSchema.Name} set as not changed");
				}
			}
		}

		#endregion
	}
}
