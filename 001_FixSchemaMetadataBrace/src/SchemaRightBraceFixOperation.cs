/*
 * Finds schema metadata that parses only after a closing brace is appended, then writes that
 * repaired text back to SysSchema.
 */
using Terrasoft.Core;

namespace FixSchemaMetadataBrace
{
    public class SchemaRightBraceFixOperation : IExecutor
    {
        public void Execute(UserConnection userConnection)
        {
            SchemaMetaDataFixUtils schemaFixUtils = new SchemaMetaDataFixUtils(userConnection);
            var schemasToFix = schemaFixUtils.GetSchemasToFix();
            schemaFixUtils.UpdateMetaData(schemasToFix);
        }
    }
}
