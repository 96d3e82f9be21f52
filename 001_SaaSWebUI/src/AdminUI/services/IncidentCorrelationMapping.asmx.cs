/*
 * Script-enabled ASMX endpoints for reading and saving the incident correlation mapping
 * configuration, delegating to the service obtained from ServiceFactory at construction. Each call
 * first asserts a session and admin rights outside the try block, so those failures are not caught
 * here. Service errors are logged to the system log. Reading then returns null, while saving
 * returns a response with Ok false and the exception message.
 */
using System;
using System.ComponentModel;
using System.Web.Script.Services;
using System.Web.Services;
using DataLayer.CorrelationMapping.Models;
using SaaS.WebUI.AdminUI.services.CorrelationMapping;
using SaaS.WebUI.AdminUI.services.CorrelationMapping.Responses;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using ServiceManager.Service.Common;



namespace SaaS.WebUI.AdminUI.services
{
	[WebService(Namespace = "SaaS.WebUI.AdminUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[ScriptService]
	public class IncidentCorrelationMapping : AdminUiWebService
	{
		private readonly IIncidentCorrMappingService _incidentCorrMappingService;

		public IncidentCorrelationMapping()
		{
			_incidentCorrMappingService = ServiceFactory.GetService<IIncidentCorrMappingService>();
		}

		/// <summary>
		/// This must run at the start of every web method, before SessionContext is used.
		/// </summary>
		private void Initialise()
		{
			SessionAssert();
			AdminRightsAssert();
		}

		[WebMethod]
		public IncidentCorMappingConfig GetMappingConfig()
		{
			Initialise();
			IncidentCorMappingConfig config = null;
			try
			{
				config = new IncidentCorMappingConfig();
				config = _incidentCorrMappingService.GetMappingConfig(SessionContext);
			}
			catch (Exception ex)
			{
				new LogAccess().LogError("APPSERVER", SubSystemID.WEB_UI, new LoggingContext("SystemLog"), ex);
			}

			return config;
		}

		[WebMethod]
		public CorrelationMappingResponse SaveMappingConfig(IncidentCorMappingConfig config)
		{
			Initialise();
			CorrelationMappingResponse response =null;
			try
			{
				response = new CorrelationMappingResponse();
				response = _incidentCorrMappingService.SaveMappingConfig(config, SessionContext);
			}
			catch (Exception ex)
			{

				response.Ok = false;
				response.Message = ex.Message;
				new LogAccess().LogError("APPSERVER", SubSystemID.WEB_UI, new LoggingContext("SystemLog"), ex);
			}

			return response;
		}

	}
}
