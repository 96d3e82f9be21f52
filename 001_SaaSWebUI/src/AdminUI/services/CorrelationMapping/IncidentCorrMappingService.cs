/*
 * Provides load and save for the incident correlation mapping configuration by delegating to a
 * correlation-mapping repository that is either injected or resolved from ServiceFactory. Neither
 * method lets an exception escape. A failed load is logged to the system log, and a failed save is
 * reported in the returned response.
 */
using DataLayer;
using ServiceManager.Service.Common;
using System;
using DataLayer.CorrelationMapping.Models;
using ServiceManager.Logging;
using SaaS.WebUI.AdminUI.services.CorrelationMapping.Responses;
using DataLayer.CorrelationMapping.Repository;
using SaaS.Shared.Extensions;

namespace SaaS.WebUI.AdminUI.services.CorrelationMapping
{
	[ServiceManager.Service.Common.DefaultServiceImplementation(typeof(IIncidentCorrMappingService))]
	public class IncidentCorrMappingService : IIncidentCorrMappingService
	{
		private readonly IIncidentCorrMappingRepo _incidentCorrMappingRepo;

		public IncidentCorrMappingService()
		{
			// The parameterless constructor resolves the repository from the service factory. The
			// other constructor accepts one directly.
			_incidentCorrMappingRepo = ServiceFactory.GetService<IIncidentCorrMappingRepo>();
		}

		public IncidentCorrMappingService( IIncidentCorrMappingRepo incidentCorrMappingRepo )
		{
			_incidentCorrMappingRepo = incidentCorrMappingRepo;
		}

		/// <summary>
		/// Fetches mapping configuration for incident correlation
		/// </summary>
		public IncidentCorMappingConfig GetMappingConfig( ISessionContext sessionContext )
		{
			IncidentCorMappingConfig corrConfig = null;

			try
			{
				corrConfig = new IncidentCorMappingConfig();
				// This overwrites the empty config built just above. If the repository throws, the
				// caller gets that empty config rather than null.
				corrConfig = _incidentCorrMappingRepo.GetMappingDefinition( sessionContext );
			}
			catch ( Exception ex )
			{
				// A failed load is logged here and otherwise swallowed.
				new LogAccess().LogError( "APPSERVER", SubSystemID.INCIDENT_CORRELATION, new LoggingContext( "SystemLog" ), ex );
			}

			return corrConfig;
		}

		/// <summary>
		/// Saves incident corr mapping configuration
		/// </summary>
		public CorrelationMappingResponse SaveMappingConfig( IncidentCorMappingConfig config, ISessionContext sessionContext )
		{
			CorrelationMappingResponse response = null;
			try
			{
				response = new CorrelationMappingResponse();

				// Ok becomes true only when IsNotNullOrEmpty holds for the repository's save
				// result. Otherwise Ok stays false and Message stays unset.
				if( _incidentCorrMappingRepo.SaveMappingDefinition( config, sessionContext ).IsNotNullOrEmpty() )
				{
					response.Ok = true;
				}
			}
			catch ( Exception ex )
			{
				// Any exception leaves Ok false and puts its text in Message, so the caller never
				// sees a throw.
				response.Message = ex.Message;
			}

			return response;
		}
	}
}
