/*
 * Entity schema that takes its columns from SysSchemaSchema. The fix utilities give it its own
 * name and UId so that a separate backup table can be created and queried.
 */
using Terrasoft.Core.Configuration;
using Terrasoft.Core.Entities;

namespace FixSchemaMetadataBrace
{
	public class SysSchemaBackupSchema : SysSchemaSchema
	{
		#region Constructors: Public

		public SysSchemaBackupSchema(EntitySchemaManager entitySchemaManager) : base(entitySchemaManager)
		{
		}

		public SysSchemaBackupSchema(SysSchemaSchema source, bool isShallowClone) : base(source, isShallowClone)
		{
		}

		public SysSchemaBackupSchema(SysSchemaSchema source) : base(source)
		{
		}


		#endregion	
	}
	
	
}
