/*
 * Re-saves process synchronization data for each process UId listed in the VwProcessLib view. The
 * synchronizer is resolved at runtime by reflection from the CoreApiContainer in the DI assembly
 * that the core assembly references. Its SaveData method is then invoked on each schema the
 * process schema manager can find.
 */
namespace UpdateScenarioProcessLibUxImprovements
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Reflection;
	using Terrasoft.Core;
	using Terrasoft.Core.DB;
	using Terrasoft.Core.Process;

	/// <summary>
	/// Re-saves the synchronization data of every process from the process library.
	/// </summary>
	public class UpdateScenarioProcessLibUxImprovements : IExecutor
	{
		public void Execute(UserConnection userConnection)
		{
			Assembly coreAssembly = typeof(UserConnection).Assembly;
			// First throws InvalidOperationException if the core assembly has no reference named
			// Terrasoft.Core.DI.
			AssemblyName diAssemblyName = coreAssembly.GetReferencedAssemblies()
				.First(refAssembly => refAssembly.Name == "Terrasoft.Core.DI");
			Assembly diAssembly = Assembly.Load(diAssemblyName);
			Type containerType = diAssembly.GetType("Terrasoft.Core.DI.CoreApiContainer");
			MethodInfo[] containerMethods = containerType.GetMethods(BindingFlags.Static | BindingFlags.Public);
			// The non-generic overload is chosen because the synchronizer type is known here only
			// as a Type value.
			MethodInfo resolveMethod = containerMethods.First(m =>
				m.Name.Equals("Resolve", StringComparison.OrdinalIgnoreCase) && !m.IsGenericMethod);
			Type synchronizerType = coreAssembly.GetType("Terrasoft.Core.Process.ProcessManagerCompositeSynchronizer");
			object synchronizer = resolveMethod.Invoke(null, new object[] { synchronizerType });
			MethodInfo saveDataMethod = synchronizerType.GetMethod("SaveData", BindingFlags.Instance | BindingFlags.Public);
			Manager<ISchemaManagerItem<ProcessSchema>, ProcessSchema> processSchemaManager =
				userConnection.ProcessSchemaManager;
			foreach (Guid processUId in GetProcessUIds(userConnection))
			{
				ProcessSchema processSchema = processSchemaManager.FindInstanceByUId(processUId);
				// UIds with no matching schema are skipped.
				if (processSchema != null)
				{
					saveDataMethod.Invoke(synchronizer, new object[] { processSchema });
				}
			}
		}

		/// <summary>
		/// The iterator is lazy, so the database connection stays open across the whole loop in
		/// Execute.
		/// </summary>
		private static IEnumerable<Guid> GetProcessUIds(UserConnection userConnection)
		{
			Select processes = new Select(userConnection).Column("UId").From("VwProcessLib");
			using (DBExecutor dbExecutor = userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = processes.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						string uId = reader.GetValue(reader.GetOrdinal("UId")).ToString();
						// Text that is not a valid GUID makes the Guid constructor throw
						// FormatException.
						yield return new Guid(uId);
					}
				}
			}
		}
	}
}
