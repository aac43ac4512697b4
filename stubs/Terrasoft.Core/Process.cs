// Stand-in for the platform's process schemas: the manager finds a process among the SysSchema rows
// of the connection's workspace, and the synchronizer only reports what it would save.
using System;
using System.Linq;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.Entities;

namespace Terrasoft.Core.Process
{
	/// <summary>
	/// FindInstanceByUId looks for a ProcessSchemaManager row with that UId in a package of the
	/// connection's workspace and returns just its name, or null. SaveData only prints.
	/// </summary>
	public class ProcessSchema
	{
		public string Name { get; set; }
	}

	public class ProcessSchemaManager : Manager<ISchemaManagerItem<ProcessSchema>, ProcessSchema>
	{
		private readonly UserConnection _userConnection;

		public ProcessSchemaManager(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public override ProcessSchema FindInstanceByUId(Guid uId)
		{
			var query = new EntitySchemaQuery(_userConnection.EntitySchemaManager.GetInstanceByName("SysSchema"));
			query.AddColumn("Name");
			query.Filters.Add(query.CreateFilterWithParameters(FilterComparisonType.Equal, "UId", uId));
			query.Filters.Add(query.CreateFilterWithParameters(FilterComparisonType.Equal, "ManagerName",
				"ProcessSchemaManager"));
			query.Filters.Add(query.CreateFilterWithParameters(FilterComparisonType.Equal, "SysPackage.SysWorkspace",
				_userConnection.Workspace.Id));
			SysSchema schema = query.GetEntityCollection(_userConnection).Cast<SysSchema>().FirstOrDefault();
			return schema == null ? null : new ProcessSchema { Name = schema.Name };
		}
	}

	public class ProcessManagerCompositeSynchronizer
	{
		public void SaveData(ProcessSchema processSchema) =>
			Console.WriteLine($"Synchronization data saved for process {processSchema.Name}");
	}
}
