// Stand-in for the platform's Terrasoft.Common helpers that the packages call.
using System;

namespace Terrasoft.Common
{
	public enum LogicalOperationStrict
	{
		And,
		Or
	}

	public static class CommonUtilities
	{
		public static bool IsNullOrEmpty(this Guid? value) => value == null || value == Guid.Empty;

		public static bool IsNotNullOrWhiteSpace(this string value) => !string.IsNullOrWhiteSpace(value);
	}
}
