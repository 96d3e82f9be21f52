/*
 * Fetches the incidents related to one incident from the correlation mapping repository and wraps
 * them in a RelatedIncidentsReponse. The method always returns a response object. Rows go into
 * data when the repository returns at least one. Otherwise Message explains the empty result or
 * the exception, and an exception is also logged.
 */
using System;
using System.Collections.Generic;
using DataLayerCorrelationMapping = global::DataLayer.CorrelationMapping.Repository; 
using ServiceManager.Service.Common;
using SaaS.Shared.Extensions;
using SaaS.WebUI.RestAPI.Responses;
using SaaS.WebUI.RestAPI.Interfaces;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Helpers
{
    [ServiceManager.Service.Common.DefaultServiceImplementation(typeof(IRelatedIncidentsHelper))]
    public class RelatedIncidentsHelper : IRelatedIncidentsHelper
    {
        private readonly DataLayerCorrelationMapping.IRelatedIncidentsRepo _relatedIncidentsRepo;

        /// <summary>
        /// The parameterless form resolves the repository through ServiceFactory; the other
        /// constructor takes it from the caller.
        /// </summary>
        public RelatedIncidentsHelper()
        {
            this._relatedIncidentsRepo = ServiceFactory.GetService<DataLayerCorrelationMapping.IRelatedIncidentsRepo>();
        }

        public RelatedIncidentsHelper(DataLayerCorrelationMapping.IRelatedIncidentsRepo relatedIncidentsRepo)
        {
            this._relatedIncidentsRepo = relatedIncidentsRepo;
        }

        public RelatedIncidentsReponse GetRelatedIncidentsList(string incidentId, DataLayer.ISessionContext sessionContext)
        {
            RelatedIncidentsReponse relatedIncidentsReponse = null;
            try
            {
                // Created first inside the try so that the catch block can still set Message on
                // it.
                relatedIncidentsReponse = new RelatedIncidentsReponse();
                List<Dictionary<string, object>> models = this._relatedIncidentsRepo.GetRelatedIncidentsList(incidentId, sessionContext);
                // A null list and an empty list both leave data unset.
                if(models.IsNotNull() && models.Count > 0)
                {
                    relatedIncidentsReponse.data = models;
                }
                else
                {
                    relatedIncidentsReponse.Message = "No related incidents recieved from the cluster";
                }
            }
            catch (Exception ex)
            {
                relatedIncidentsReponse.Message = "Exception: "+ex.Message;
                LogAccess logAccess = new LogAccess();
                // The log entry uses a fixed "SystemLog" context rather than one built from the
                // session.
                logAccess.LogError("APPSERVER", SubSystemID.RELATED_INCIDENT, new LoggingContext("SystemLog"), "Exception thrown while getting the relatedIncidents for incident "+ incidentId +" Exception: "+ex.Message);
            }
            return relatedIncidentsReponse;
        }
    }
}
