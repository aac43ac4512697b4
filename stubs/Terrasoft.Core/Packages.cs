// Stand-in for the platform's package storage: the DB structure update raises its event, then
// reports each schema still modified instead of rebuilding its table.
using System;
using System.Collections.Generic;

namespace Terrasoft.Core.Packages
{
	public class SchemaDescriptor
	{
		public string Name { get; set; }
	}

	public class PackageDBStorageEventArgs : EventArgs
	{
		public PackageDBStorageEventArgs(PackageDBStorage packageDBStorage)
		{
			PackageDBStorage = packageDBStorage;
		}

		public PackageDBStorage PackageDBStorage { get; }
	}

	public class PackageDBStorage
	{
		public PackageDBStorage(AppConnection appConnection, Guid workspaceId)
		{
			SystemUserConnection = appConnection.SystemUserConnection;
		}

		public event EventHandler<PackageDBStorageEventArgs> BeforeUpdateDBStructure;

		public UserConnection SystemUserConnection { get; }

		public Dictionary<Guid, SchemaDescriptor> ModifiedSchemas { get; } = new Dictionary<Guid, SchemaDescriptor>();

		public void UpdateDBStructure()
		{
			BeforeUpdateDBStructure?.Invoke(this, new PackageDBStorageEventArgs(this));
			foreach (SchemaDescriptor schema in ModifiedSchemas.Values)
			{
				Console.WriteLine($"Updating DB structure of schema {schema.Name}");
			}
		}
	}
}
