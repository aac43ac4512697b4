// Stand-in for the platform's host: connects to the database in PLATFORM_DB with workspace Default and
// runs the package type named by the first argument, as the platform does when it installs a package.
using System;
using System.Data;
using Common.Logging;
using Terrasoft.Core;
using Terrasoft.Core.DB;
using Terrasoft.Core.Packages;

namespace Host
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			LogManager.Adapter = new ConsoleLoggerFactoryAdapter();
			string connectionString = Environment.GetEnvironmentVariable("PLATFORM_DB")
				?? "Host=localhost;Username=postgres;Password=postgres;Database=platform";
			Run(new AppConnection(connectionString, "Default"), args[0]);
		}

		public static void Run(AppConnection appConnection, string typeName)
		{
			Type type = Type.GetType(typeName, true);
			if (typeof(IExecutor).IsAssignableFrom(type))
			{
				((IExecutor)Activator.CreateInstance(type)).Execute(new UserConnection(appConnection));
				return;
			}
			var storage = (PackageDBStorage)Activator.CreateInstance(type, appConnection, appConnection.Workspace.Id);
			UserConnection userConnection = appConnection.SystemUserConnection;
			var modifiedSchemas = (Select)new Select(userConnection).Column("UId").Column("Name").From("SysSchema")
				.Where("ManagerName").IsEqual(Column.Parameter(userConnection.EntitySchemaManager.Name));
			using (DBExecutor dbExecutor = userConnection.EnsureDBConnection())
			using (IDataReader reader = modifiedSchemas.ExecuteReader(dbExecutor))
			{
				while (reader.Read())
				{
					storage.ModifiedSchemas[reader.GetGuid(0)] = new SchemaDescriptor { Name = reader.GetString(1) };
				}
			}
			storage.UpdateDBStructure();
		}
	}
}
