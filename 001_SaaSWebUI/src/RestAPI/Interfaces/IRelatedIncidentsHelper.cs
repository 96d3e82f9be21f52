using DataLayer;
using SaaS.WebUI.RestAPI.Responses;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IRelatedIncidentsHelper
    {
        /// <summary>
        /// Get list of related incidents based on short description and description
        /// </summary>
        /// <param name="incidentId">Incident Recid</param>
        /// <param name="sessionContext">Session Context</param>
        /// <returns>List of related incidents in JSON format</returns>
        RelatedIncidentsReponse GetRelatedIncidentsList(string incidentId, ISessionContext sessionContext);
    }
}
