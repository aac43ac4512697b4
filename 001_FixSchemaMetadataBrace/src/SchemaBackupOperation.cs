/*
 * Creates the backup table first and then copies the entity schema rows of SysSchema into it,
 * since the copy needs the table.
 */
using Terrasoft.Core;

namespace FixSchemaMetadataBrace
{
    public class SchemaBackupOperation : IExecutor
    {
        public void Execute(UserConnection userConnection)
        {
            SchemaMetaDataFixUtils schemaFixUtils = new SchemaMetaDataFixUtils(userConnection);
            schemaFixUtils.CreateBackupTable();
            schemaFixUtils.BackupRecords();
        }
    }
}
