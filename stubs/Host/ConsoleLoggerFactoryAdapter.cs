// Stand-in for a Common.Logging console adapter, which the netstandard build of Common.Logging lacks.
using System;
using System.Text;
using Common.Logging;
using Common.Logging.Simple;

namespace Host
{
	/// <summary>
	/// Loggers print every event to the console, ignoring the level and flags CreateLogger
	/// receives.
	/// </summary>
	public class ConsoleLoggerFactoryAdapter : AbstractSimpleLoggerFactoryAdapter
	{
		public ConsoleLoggerFactoryAdapter() : base(LogLevel.All, false, true, true, null)
		{
		}

		protected override ILog CreateLogger(string name, LogLevel level, bool showLevel, bool showDateTime,
			bool showLogName, string dateTimeFormat) => new ConsoleLogger(name);

		private class ConsoleLogger : AbstractSimpleLogger
		{
			public ConsoleLogger(string name) : base(name, LogLevel.All, true, false, true, null)
			{
			}

			protected override void WriteInternal(LogLevel level, object message, Exception exception)
			{
				var builder = new StringBuilder();
				FormatOutput(builder, level, message, exception);
				Console.WriteLine(builder);
			}
		}
	}
}
