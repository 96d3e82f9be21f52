/*
 * Web methods that test email connections for four kinds of setup: a host with user name and
 * password, Exchange with app login data, Microsoft Graph, and Google service accounts. Each
 * method first checks the session through AssertSessionAndLogError. If that fails, it returns an
 * error string instead of throwing. Otherwise it copies its arguments into a ConnectionTestParams
 * object and passes it to the matching method of one ConnectionUtilitiesController. The
 * controller's string result goes back to the caller unchanged.
 */
using System;
using System.Web;
using System.Web.Services;
using SaaS.WebUI.Services;
using SaaS.WebUI.Services.Controllers;
using SaaS.WebUI.MyItems;
using SaaS.WebUI;
using DataLayer;
using System.Web.Script.Services;
using ServiceManager.Logging;
using DataLayer.Scripts;
using System.ComponentModel;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class ConnectionUtilities : AppWebService
    {
        /// <summary>
        /// Created once in the constructor and shared by all four web methods. Its results are the
        /// strings the client sees.
        /// </summary>
        private readonly ConnectionUtilitiesController _controller;


        /// <summary>
        /// Static, so one logger is shared by every instance of this service.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        public ConnectionUtilities()
        {
            // SessionContext is read here, before any session check has run. The check happens
            // later, at the start of each web method.
            _controller = new ConnectionUtilitiesController(this.SessionContext);
        }

        [WebMethod]
        public string TestEmailConnection(string recID, string host, string protocol, string emailAddress, string userName, string password, string port, string authentication, string inboxName, string archiveboxName, string componentType, bool tls, bool outgoing)
        {
            string error;
            // A failed session check ends the call with the error text as the return value.
            // Clients therefore tell an error from a test result only by the string's content.
            if (!AssertSessionAndLogError(out error)) {
                return error;
            }
            // Password-based test: host, port, TLS flag and credentials are passed as given, and
            // the port stays a string.
            var connectionTest = new ConnectionUtilitiesController.ConnectionTestParams()
            {
                recId = recID,
                host = host,
                protocol = protocol,
                emailAddress = emailAddress,
                userName = userName,
                password = password,
                port = port,
                authentication = authentication,
                inboxName = inboxName,
                archiveboxName = archiveboxName,
                componentType = componentType,
                tls = tls,
                outgoing = outgoing
            };


            return _controller.TestEmailConnection(connectionTest);
        }

        [WebMethod]
        public string TestEmailConnection_AuthLogin_Exchange(string recID, string host, string protocol, string emailAddress, string userName, string authentication, 
                                                             string inboxName, string archiveboxName, string clientLoginURL, string clientResourceURL, string clientTenantID, string clientID, string clientSecretKey, 
                                                             string componentType, bool outgoing)
        {
            string error;
            if (!AssertSessionAndLogError(out error)) {
                return error;
            }
            // Exchange test: client ID, login URL, resource URL, tenant ID and secret key carry
            // the app registration data in place of a password.
            var connectionTest = new ConnectionUtilitiesController.ConnectionTestParams()
            {
                recId = recID,
                host = host,
                protocol = protocol,
                emailAddress = emailAddress,
                userName = userName,
                authentication = authentication,
                inboxName = inboxName,
                archiveboxName = archiveboxName,
                clientId = clientID,
                loginUrl = clientLoginURL,
                resourceUrl = clientResourceURL,
                tenantId = clientTenantID,
                secretKey = clientSecretKey,
                outgoing = outgoing
            };

            return _controller.TestEmailConnection_AuthLogin_Exchange(connectionTest);
        }

        [WebMethod]
        public string TestEmailConnection_MSGraph(string recID, string protocol, string emailAddress, string userName, string authentication, 
                                                  string inboxName, string archiveboxName, string clientLoginURL, string clientResourceURL, string clientTenantID, string clientID, string clientSecretKey, 
                                                  string componentType, bool outgoing)
        {
            string error;
            if (!AssertSessionAndLogError(out error)) {
                return error;
            }
            // Graph test: no host or port is set. The connection is described by the app
            // registration values and the mailbox names.
            var connectionTest = new ConnectionUtilitiesController.ConnectionTestParams()
            {
                recId = recID,
                protocol = protocol,
                userName = userName,
                inboxName = inboxName,
                archiveboxName = archiveboxName,
                loginUrl = clientLoginURL,
                resourceUrl = clientResourceURL,
                clientId = clientID,
                tenantId = clientTenantID,
                secretKey = clientSecretKey,
                outgoing = outgoing
            };

            return _controller.TestEmailConnection_MSGraph(connectionTest);
        }

        [WebMethod]
        public string TestEmailConnection_GServices(string recID, string protocol, string userName, string inboxName, string archiveboxName, 
                                                  string serviceAccountAddress, string privateKey, bool outgoing)
        {
            string error;
            if (!AssertSessionAndLogError(out error)) {
                return error;
            }
            // Google test: the service account address travels in emailAddress and the private key
            // in secretKey, so the controller must read those two fields with that meaning.
            var connectionTest = new ConnectionUtilitiesController.ConnectionTestParams()
            {
                recId = recID,
                protocol = protocol,
                userName = userName,
                inboxName = inboxName,
                archiveboxName = archiveboxName,
                emailAddress = serviceAccountAddress,
                secretKey = privateKey,
                outgoing = outgoing
            };

            return _controller.TestEmailConnection_GServices(connectionTest);
        }

        /// <summary>
        /// Returns true with error set to null when SessionAssert(500) passes. Any exception it
        /// throws is logged under the inbox monitor subsystem and turned into false with a fixed
        /// error text.
        /// </summary>
        private bool AssertSessionAndLogError(out string error)
        {
            try
            {
                error = null;
                SessionAssert(500);
            }
            catch(Exception ex)
            {
                // The exception's own message goes only to the log. The caller gets just the fixed
                // text built on the next line.
                _logger.LogError(SubSystemID.EMAIL_INBOX_MONITOR, LoggingContext.FromSessionContext(SessionContext), ex, ex.Message, "SessionContext failure.");
                error = S._S("Error: Invalid SessionContext");
                return false;
            }
            return true;
        }

    }
}
