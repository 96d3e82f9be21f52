// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Logging.LogLevel.
namespace IdentityServer3.Core.Logging
{
	public enum LogLevel
	{
		Trace,
		Debug,
		Info,
		Warn,
		Error,
		Fatal
	}
}
