/*
 * Provides the survey SOAP service. It authorizes users by name and password after the IP and
 * single-tenant checks, and can return a session key for them. It also resolves a session key to
 * its login ID and links a survey session response record to another object. The two password
 * methods detach the tenant database of the API session in a finally block whenever that session
 * was created. UserInfo carries either the resolved login ID or the message of the exception that
 * stopped the lookup.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI.Action;
using SaaS.WebUI.Services;
using SaaS.WebUI.Web;
using SaaS.WebUI.Context;

#pragma warning disable 1591

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// This service is used for contacting the survey service
    /// </summary>
    [WebService(Namespace = "http://www.servicedesk.example/WebSurvey/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class Survey : ServiceAPIBase
    {
        /// <summary>
        /// The table reference of the survey session record, used in AttachResponseTo to link the
        /// response to an object.
        /// </summary>
        const string SURVEY_SESSION = "FRS_SurveySession#";

        /// <summary>
        /// Authorize user
        /// </summary>
        /// <retval>returns true if user has access to service</retval> 
        [WebMethod(Description = "Authorization request processing")]
        public bool Authorize(string Username, string Password)
        {
            // The finally block runs even when the checks or Authorize throw. SessionContext is
            // non-null only if SessionIpAssert got far enough to store it.
            try
            {
                SessionIpAssert();
                // The arguments "Default", 0 and "Etc/UTC" are fixed here, and an empty cookie
                // list is passed.
                bool authorized = SessionController.Authorize(Username, Password, "Default", 0, "Etc/UTC", this.Context, new List<DataLayer.HttpCookie>(), null).Authorized;

                return authorized;
            }
            finally
            {
                if (this.SessionContext != null)
                    ODB.DetachDatabase(this.SessionContext.ApplicationID(), this.SessionContext.SessionId());
            }
        }


        /// <summary>
        /// Authorize user and gets the session key if authorized.
        /// </summary>
        /// <retval>returns 'session key' if user has access to service, otherwise return null.</retval> 
        [WebMethod(Description = "Authorization request processing and return session key if successfull")]
        public string GetSessionKey(string Username, string Password)
        {
            try
            {
                SessionIpAssert();
                HEAT.WebUI.Security.Session.AuthStatus authStatus = SessionController.Authorize(Username, Password, "Default", 0, "Etc/UTC", this.Context, new List<DataLayer.HttpCookie>(), null);

                // Null is returned when the credentials are not authorized.
                return authStatus.Authorized ? authStatus.UserData.SessionKey : null;
            }
            finally
            {
                if (this.SessionContext != null)
                    ODB.DetachDatabase(this.SessionContext.ApplicationID(), this.SessionContext.SessionId());
            }
        }

        /// <summary>
        /// SessionIpAssert(sessionKey) runs outside the try, so an IP refusal or invalid key
        /// propagates as an exception. A failure inside the try is returned in ExceptionMessage,
        /// with LoginId left null.
        /// </summary>
        [WebMethod(Description = "Authorization request processing")]
        public UserInfo AuthorizeBySessionKey(string sessionKey)
        {
            UserInfo info = new UserInfo();
            SessionIpAssert(sessionKey);

            try
            {
                // The session is validated a second time here, and its login ID is what gets
                // returned.
                var sessionInfo = Management.ManagementInstance.ValidateSession(sessionKey, true);
                info.LoginId = sessionInfo.LoginId;
            }
            catch (Exception ex)
            {
                info.ExceptionMessage = ex.Message;
            }

            return info;
        }

        /// <summary>
        /// Authenticate as the given user and link the survey session response to the given object.
        /// </summary>
        /// <retval>returns true when the link has been committed.</retval> 
        [WebMethod(Description = "Authorization request processing")]
        public bool AttachResponseTo(string UserId, string ObjectType, string ObjectRecId, string ResponseRecId)
        {
            // The IP check is done inline, and a refused address gets a plain Exception rather
            // than a SoapException.
            var userIP = System.Web.HttpContext.Current.Request.UserHostAddress;

            if (!AllowedIPAddresses.Contains(userIP))
            {
                string err = string.Format("Client IP address: {0} is not allowed to perform this operation.", userIP);
                throw new Exception(err);
            }

            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            // The context is built from AuthenticateAPI called with UserId.
            ISessionContext sessionContext = new SessionContext(Management.ManagementInstance.AuthenticateAPI(UserId, true), httpContext);

            using (ObjectTransaction transaction = new ObjectTransaction(sessionContext))
            {
                // The survey session response is the first record of the link and the target
                // object is the second, with an empty string as the last argument.
                transaction.AddLink(true, SURVEY_SESSION, ResponseRecId, ObjectType, ObjectRecId, "");

                SaveAndActionResponse saveAndActionResponse = new SaveAndActionResponse();
                transaction.Execute(saveAndActionResponse.errors, new ExecuteAction(), saveAndActionResponse);

                // With response errors, the method returns false without committing the link.
                if (saveAndActionResponse.errors != null && saveAndActionResponse.errors.HasResponseErrors())
                    return false;

                transaction.Commit();
            }

            return true;
        }
    }

    /// <summary>
    /// Result of AuthorizeBySessionKey, which fills LoginId on success or ExceptionMessage on
    /// failure.
    /// </summary>
    public class UserInfo
    {
        private string _loginId;
        public string LoginId
        {
            get { return _loginId; }
            set { _loginId = value; }
        }

        private string _exceptionMessage;
        public string ExceptionMessage
        {
            get { return _exceptionMessage; }
            set { _exceptionMessage = value; }
        }
    }
}
