using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Services;
using SaaS.WebUI.Search.SharePointSearch;
using SaaS.WebUI.SharepointAuthentificationService;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Service între serverul de WEB și site-ul Sharepoint
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public partial class SharePointSearch : WebService
    {
        /// <summary>
        /// Verifică dacă site-ul este online
        /// </summary>
        /// <param name="url">Adresa site-ului</param>
        [WebMethod]
        public bool IsServiceAvailable(string url, AuthentificationParameters parameters)
        {
            return SearchController.IsOnline(url, parameters);
        }

        /// <summary>
        /// Query supplementary information about portal - adresa WEB-ului
        /// </summary>
        /// <param name="url">Adresa site-ului</param>
        [WebMethod]
        public List<string> GetPortalSearchInfo(string url, SaaS.WebUI.Search.SharePointSearch.AuthentificationParameters parameters)
        {
            return SearchController.GetPortalSearchInfo(url, parameters);
        }

        /// <summary>
        /// Query site crawled properties- proprietățile căutării
        /// </summary>
        /// <param name="url">Adresa site-ului</param>
        [WebMethod]
        public List<SearchProperty> GetProperties(string url, AuthentificationParameters parameters)
        {
            return SearchController.GetProperties(url, parameters);
        }

        /// <summary>
        /// Query site by search syntax
        /// </summary>
        /// <param name="url">Adresa site-ului</param>
        [WebMethod]
        public SearchResponse Query(string url, AuthentificationParameters parameters, string searchWords, SearchQueryParameters searchQueryParameters)
        {
            string postString = new SearchRequest { SearchRequestParameters = searchQueryParameters }.GetRequestText(searchWords);
            return (new SearchResponse(SearchController.Query(url, parameters, postString)));
        }

        /// <summary>
        /// Verifică tipul de autentificare care se folosește
        /// </summary>
        /// <param name="url">Adresa site-ului</param>
        [WebMethod]
        public AuthenticationMode GetAuthentificationMode(string url)
        {
            return AuthentificationController.GetAuthentificationMode(url);
        }

        
        /// <summary>
        /// Autentifică
        /// </summary>
        /// <param name="url">Adresa site-ului</param>
        [WebMethod]
        public string GetAuthentificationCookies(string url, string login, string password)
        {
            return AuthentificationController.GetAuthentificationCookies(url, login, password);
        }

        
    }
}
