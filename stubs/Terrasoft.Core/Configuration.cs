// Stand-in for the platform's SysSchema entity schema and its entity.
using System;
using System.IO;
using Terrasoft.Core.Entities;

namespace Terrasoft.Core.Configuration
{
	/// <summary>
	/// Lists the SysSchema columns, with Parent and SysPackage as lookups stored under ParentId and
	/// SysPackageId, and reads a row's values back by those stored names.
	/// </summary>
	public class SysSchemaSchema : EntitySchema
	{
		public SysSchemaSchema(EntitySchemaManager entitySchemaManager) : base(entitySchemaManager)
		{
			Name = "SysSchema";
			Columns.AddRange(new[]
			{
				new EntitySchemaColumn("Id", "uuid"),
				new EntitySchemaColumn("UId", "uuid"),
				new EntitySchemaColumn("Name", "text"),
				new EntitySchemaColumn("ManagerName", "text"),
				new EntitySchemaColumn("MetaData", "bytea"),
				new EntitySchemaColumn("Parent", "uuid", "SysSchema"),
				new EntitySchemaColumn("SysPackage", "uuid", "SysPackage")
			});
		}

		public SysSchemaSchema(SysSchemaSchema source, bool isShallowClone) : base(source)
		{
		}

		public SysSchemaSchema(SysSchemaSchema source) : base(source)
		{
		}

		public override Entity CreateEntity() => new SysSchema();
	}

	public class SysSchema : Entity
	{
		public Guid UId => (Guid)GetColumnValue("UId");

		public string Name => (string)GetColumnValue("Name");

		public Guid ParentId => (Guid?)GetColumnValue("ParentId") ?? Guid.Empty;

		public Stream MetaData => new MemoryStream((byte[])GetColumnValue("MetaData"));
	}
}
