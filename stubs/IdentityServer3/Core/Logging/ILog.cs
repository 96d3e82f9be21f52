// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Logging.ILog.
using System;

namespace IdentityServer3.Core.Logging
{
	public interface ILog
	{
		bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null);
	}
}
