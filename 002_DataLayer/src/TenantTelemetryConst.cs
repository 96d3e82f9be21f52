/*
 * Holds the option name used for tenant telemetry configuration.
 */
namespace DataLayer
{
	public static class TenantTelemetryConst
	{
		/// <summary>
		/// Shares the "$Default$" prefix with UserOptionController.DefaultLogin.
		/// </summary>
		public const string TELEMETRY_CONFIG_OPTION_NAME = "$Default$TenantTelemetryConfig";
	}
}
