// Stand-in for the platform's service container: holds the instances that Terrasoft.Core registers.
using System;
using System.Collections.Concurrent;

namespace Terrasoft.Core.DI
{
	public static class CoreApiContainer
	{
		private static readonly ConcurrentDictionary<Type, object> _services = new ConcurrentDictionary<Type, object>();

		public static void Register(Type type, object instance) => _services[type] = instance;

		public static object Resolve(Type type) => _services[type];
	}
}
