// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.LessLogger.
using System.Diagnostics;

namespace dotless.Core
{
	public class LessLogger
	{
		public void Log(string message)
		{
			Trace.TraceInformation(message);
		}

		public void Error(string message)
		{
			Trace.TraceError(message);
		}
	}
}
