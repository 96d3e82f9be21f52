/*
 * Reads and saves the incident correlation mapping configuration within a session context; saving
 * returns a CorrelationMappingResponse.
 */
using DataLayer;
using DataLayer.CorrelationMapping.Models;
using SaaS.WebUI.AdminUI.services.CorrelationMapping.Responses;

namespace SaaS.WebUI.AdminUI.services.CorrelationMapping
{
	public interface IIncidentCorrMappingService
	{
		IncidentCorMappingConfig GetMappingConfig(ISessionContext sessionContext);

		CorrelationMappingResponse SaveMappingConfig(IncidentCorMappingConfig config, ISessionContext sessionContext);
	}
}
