// Stand-in for the platform's connections: an AppConnection over a PostgreSQL database and a
// workspace, and the UserConnection that the packages' executors receive.
using System;
using Terrasoft.Core.DB;
using Terrasoft.Core.DI;
using Terrasoft.Core.Entities;
using Terrasoft.Core.Process;

namespace Terrasoft.Core
{
	/// <summary>
	/// An AppConnection looks up its workspace Id by name in SysWorkspace and registers the process
	/// synchronizer as it is built. Each UserConnection shares that workspace and schema manager,
	/// and every EnsureDBConnection call opens a new database connection.
	/// </summary>
	public interface IExecutor
	{
		void Execute(UserConnection userConnection);
	}

	public interface ISchemaManagerItem<TInstance>
	{
	}

	public abstract class Manager<TItem, TInstance>
	{
		public abstract TInstance FindInstanceByUId(Guid uId);
	}

	public class SysWorkspace
	{
		public Guid Id { get; set; }
	}

	public class AppConnection
	{
		public AppConnection(string connectionString, string workspaceName)
		{
			ConnectionString = connectionString;
			SystemUserConnection = new UserConnection(this);
			var workspaceSelect = (Select)new Select(SystemUserConnection).Column("Id").From("SysWorkspace")
				.Where("Name").IsEqual(Column.Parameter(workspaceName));
			Workspace = new SysWorkspace { Id = workspaceSelect.ExecuteScalar<Guid>() };
			CoreApiContainer.Register(typeof(ProcessManagerCompositeSynchronizer), new ProcessManagerCompositeSynchronizer());
		}

		public string ConnectionString { get; }

		public SysWorkspace Workspace { get; }

		public UserConnection SystemUserConnection { get; }

		public EntitySchemaManager EntitySchemaManager { get; } = new EntitySchemaManager();
	}

	public class UserConnection
	{
		public UserConnection(AppConnection appConnection)
		{
			AppConnection = appConnection;
			ProcessSchemaManager = new ProcessSchemaManager(this);
		}

		public AppConnection AppConnection { get; }

		public SysWorkspace Workspace => AppConnection.Workspace;

		public EntitySchemaManager EntitySchemaManager => AppConnection.EntitySchemaManager;

		public EntitySchemaManager SystemEntitySchemaManager => AppConnection.EntitySchemaManager;

		public ProcessSchemaManager ProcessSchemaManager { get; }

		public DBEngine DBEngine { get; } = new DBEngine();

		public DBExecutor EnsureDBConnection() => new DBExecutor(AppConnection.ConnectionString);
	}
}
