/*
 * Contract for resolving the OData EDM model and the session context from a request or session
 * key, and for checking whether a session is anonymous.
 */
using System.Net.Http;
using DataLayer;
using Microsoft.AspNetCore.Http;
using Microsoft.OData.Edm;

namespace SaaS.WebUI.RestAPI.Odata.DataSource
{
    public interface IDataSourceProvider
    {
        IEdmModel GetEdmModel(HttpRequestMessage request);
        
        ISessionContext GetSessionContext(string sessionKey);

        ISessionContext GetSessionContextFromRequest(HttpRequestMessage httpRequest);

        bool IsAnonymousUser(ISessionContext sessionContext);
    }
}
