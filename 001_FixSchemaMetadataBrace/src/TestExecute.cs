/*
 * Executor entry point that only runs the brace-repair operation.
 */
using Terrasoft.Core;

namespace FixSchemaMetadataBrace
{
	
	public class TestExecute : IExecutor
	{
		public void Execute(UserConnection userConnection)
		{
			new SchemaRightBraceFixOperation().Execute(userConnection);
		}
	}
}
