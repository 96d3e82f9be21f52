/*
 * Telemetry hooks for webhooks: an execute timer, a creation event and the request payload size.
 */
namespace SaaS.WebUI.Telemetry
{
	public interface IWebhookTelemetryHelper
	{
		void StartExecuteTimer();

		void StopExecuteTimerAndLog();

		void LogCreateWebhook();

		void LogRequestPayloadSizeBytes(double size);
	}
}
