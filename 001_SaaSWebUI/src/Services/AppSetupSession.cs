/*
 * Exposes session setup as script-callable web methods: initializing client state on page load,
 * checking session state, authorizing a user with credentials and time zone data, choosing a role
 * and listing applications. The class holds no logic of its own. Every web method forwards its
 * arguments unchanged to one Session object and returns that object's result. The Session is
 * created lazily on first use and then kept for the life of this service instance, so all calls
 * made through one instance share it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Security;
using System.Web.Services;
using DataLayer;
using DataLayer.Utilities;
using HEAT.WebUI.Security;
using HEAT.WebUI.Security.Session;
using ServiceManager.Authentication.Sso.ServiceClients;
using SaaS.Metadata.Area;
using SaaS.Metadata.Queue;
using SaaS.WebUI.Area;
using SaaS.WebUI.Area.Design;
using SaaS.WebUI.Area.Locale;
using SaaS.WebUI.Area.Setup;
using SaaS.WebUI.MyItems;
using SaaS.WebUI.PortalFrameWork;
using ServiceManager.Authentication;
using ServiceManager.Authentication.AuthenticationSchemes;
using ServiceManager.Authentication.Sso;
using ServiceManager.DataLayer;
using ServiceManager.IdentitySync.Data.CustomObjects;
using ServiceManager.Logging;
using ServiceManager.Platform.Shared;
using ServiceManager.ServiceHelpers.Web.Filters;
using SaaS.WebUI.Action;
using static SaaS.WebUI.Global;
using SaaS.WebUI.Services.BOTransformation;
using SaaS.WebUI.V2;
using ServiceManager.Data.DataTypes;
using ServiceManager.IdentitySync.Services;
using ServiceManager.JsonReadWrite;
using ServiceManager.LicenseService.Contract;
using ServiceManager.Shared;
using ServiceManager.IdentitySync;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Session related operations and requests
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    public class AppSetupSession : AppWebService
    {
        /// <summary>
        /// Backing field for SessionInstance. It stays null until the first web method call on this
        /// instance needs it.
        /// </summary>
        private Session _session=null;
        private Session SessionInstance
        {
            get
            {
                // Lazy creation: the Session is built from the converted HttpContext.Current of
                // the request that first reads this property, whichever constructor made the
                // service. Later calls on the same instance reuse that object.
                if (this._session == null)
                {
                    var context = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
                    this._session = new Session(context);
                }
                return this._session;
            }
        }

        /// <summary>
        /// Nothing is set up here because the Session is created on demand.
        /// </summary>
        public AppSetupSession()
        {
        }

        /// <summary>
        /// Passes an ASP.NET Core HttpContext to the base class. SessionInstance does not read it
        /// and still converts HttpContext.Current.
        /// </summary>
        public AppSetupSession(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        /// <summary>
        /// Initialize Client state on page load
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Initialize Client state on page load")]
        public SessionStatus InitializeSession()
        {
            return SessionInstance.InitializeSession();
        }

        /// <summary>
        /// Lightweight session state check
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Lightweight session state check")]
        public SessionStatus CheckSession()
        {
            return SessionInstance.CheckSession();
        }

        /// <summary>
        /// Authorization request processing
        /// </summary>
        /// <param name="Username"></param>
        /// <param name="Password"></param>
        /// <param name="AppId"></param>
        /// <returns></returns>
        [WebMethod(Description = "Authorization request processing")]
        public AuthStatus Authorize(string Username, string Password, string AppId, int tzoffset, string timezoneName)
        {
            // tzoffset and timezoneName go to Session.Authorize exactly as received, with no
            // parsing or range check here.
            return SessionInstance.Authorize(Username, Password, AppId, tzoffset, timezoneName);
        }

        /// <summary>
        /// Accept Role for user
        /// </summary>
        /// <param name="sRole"></param>
        /// <returns></returns>
        [WebMethod(Description = "Accept Role for user")]
        public SessionStatus SelectRole(string sRole)
        {
            return SessionInstance.SelectRole(sRole);
        }

        /// <summary>
        /// Return available applications list
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Return available applications list")]
        public ArrayList GetApplicationsList()
        {
            return SessionInstance.GetApplicationsList();
        }


    }
}
