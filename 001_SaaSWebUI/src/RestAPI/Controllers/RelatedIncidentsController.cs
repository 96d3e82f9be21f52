/*
 * Returns the incidents related to a given incident ID, fetched through an IRelatedIncidentsHelper
 * resolved from ServiceFactory. Empty input and exceptions do not produce HTTP errors. Instead
 * they come back as a RelatedIncidentsReponse whose Message property describes the problem.
 */
using System;
using System.Collections;
using System.Web.Http;
using Castle.Core.Internal;
using DataLayer;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Responses;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class RelatedIncidentsController : ApiController
    {
        private readonly IRelatedIncidentsHelper _relatedIncidentsHelper;

        public RelatedIncidentsController()
        {
            _relatedIncidentsHelper = ServiceFactory.GetService<IRelatedIncidentsHelper>();
        }

        [HttpGet]
        [Route("api/rest/RelatedIncidents/GetRelatedIncidents")]
        public RelatedIncidentsReponse GetRelatedIncidents(string incidentId)
        {
            RelatedIncidentsReponse resultDTO = null;
            try
            {
                resultDTO = new RelatedIncidentsReponse();

                // The cast selects the IEnumerable overload of IsNullOrEmpty, so both null and an
                // empty string return early with a message and never reach the helper.
                if (((IEnumerable)incidentId).IsNullOrEmpty())
                {
                    resultDTO.Message = "Parameter is Empty";
                    return resultDTO;
                }

                var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
                resultDTO = _relatedIncidentsHelper.GetRelatedIncidentsList(incidentId, sessionContext);

            }
            catch (Exception ex)
            {
                LogAccess logAccess = new LogAccess();
                logAccess.LogError(ErrorCode.APPSERVER, SubSystemID.ACTION_PERFORMER, new LoggingContext("SystemLog"), ex, null, null);
                // Keeps the instance created before the failure, or makes a new one if there is
                // none, and marks it with the error message.
                resultDTO = resultDTO ?? new RelatedIncidentsReponse();
                resultDTO.Message = "Error retrieving related incidents";
            }
            return resultDTO;
        }
    }
}
