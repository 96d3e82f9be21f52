// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Logging.LogProvider.
using System;
using System.Diagnostics;

namespace IdentityServer3.Core.Logging
{
	public static class LogProvider
	{
		public static ILog GetCurrentClassLogger()
		{
			var frame = new StackFrame(1, false);
			var method = frame.GetMethod();
			return GetLogger(method == null || method.DeclaringType == null ? "IdentityServer3" : method.DeclaringType.FullName);
		}

		public static ILog GetLogger(string name)
		{
			// Every logger from this stub writes to System.Diagnostics.Trace. IdentityServer3's
			// LibLog-based LogProvider instead picks an installed logging library, and uses a
			// no-op logger when it finds none.
			return new TraceLog(name);
		}

		private sealed class TraceLog : ILog
		{
			private readonly string _name;

			public TraceLog(string name)
			{
				_name = name;
			}

			public bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null)
			{
				if (messageFunc == null)
				{
					return true;
				}

				var text = string.Format("[{0}] {1}: {2}", logLevel, _name, messageFunc());
				if (exception != null)
				{
					text += Environment.NewLine + exception;
				}

				if (logLevel >= LogLevel.Error)
				{
					Trace.TraceError(text);
				}
				else if (logLevel == LogLevel.Warn)
				{
					Trace.TraceWarning(text);
				}
				else
				{
					Trace.TraceInformation(text);
				}

				return true;
			}
		}
	}
}
