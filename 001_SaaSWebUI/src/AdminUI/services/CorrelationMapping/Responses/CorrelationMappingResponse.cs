/*
 * Result of a mapping save: success flag, failure text, incident id.
 */
namespace SaaS.WebUI.AdminUI.services.CorrelationMapping.Responses
{
	public class CorrelationMappingResponse
	{
		public bool Ok;
		public string Message;
		public string IncidentId;
	}
}
