// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Logging.LogExtensions.
using System;

namespace IdentityServer3.Core.Logging
{
	public static class LogExtensions
	{
		public static void Debug(this ILog logger, string message)
		{
			logger.Log(LogLevel.Debug, () => message);
		}

		public static void Info(this ILog logger, string message)
		{
			logger.Log(LogLevel.Info, () => message);
		}

		public static void Warn(this ILog logger, string message)
		{
			logger.Log(LogLevel.Warn, () => message);
		}

		public static void Error(this ILog logger, string message)
		{
			logger.Log(LogLevel.Error, () => message);
		}

		public static void ErrorException(this ILog logger, string message, Exception exception)
		{
			logger.Log(LogLevel.Error, () => message, exception);
		}
	}
}
