/*
 * Web methods that write reporting-server settings into this application's Web.config through
 * SCWServiceAPI.ConfigureAppserver, or check administrator rights, while impersonating the Windows
 * account passed in. Each method logs that account on first and stops if the logon fails: the
 * configure methods throw, and IsAdministrator returns false with a message. Only Configure also
 * requires the caller to pass ReportingAPIController.IsTrustedRequest, which checks the caller's
 * address and then its DNS name.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using DataLayer;
using Platform.Common;

namespace SaaS.WebUI.ServiceAPI
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class ReportingConfigService
    {
        /// <summary>
        /// Returns fixed change-note text; nothing is computed.
        /// </summary>
        [WebMethod]
        public string RevisionHistory()
        {
            return
                "2015-01-26 ConfigureWithoutCheckingTrustedIP web method added to skip ip check which caused RM#225039 " +Environment.NewLine+
                "2015-3-24  add logic to update 'useSSLForReports' item in web.config ";
        }

        /// <summary>
        /// Same work as Configure, but without the trusted-request check.
        /// </summary>
        [WebMethod]
        public void ConfigureWithoutCheckingTrustedIP(bool useWindowsAuthForSSRS, string reportServerDir, bool useSSLForReports, string serviceAccountName, string servicePassword, bool isToRestartIIS)
        {
            using (var wi = new WindowsImpersonation())
            {
                // Configuration runs only when this returns true. The using block disposes the
                // impersonation object when the method returns or throws.
                var haveToUndo = wi.ImpersonateValidUser(serviceAccountName, servicePassword, 8);
                if (haveToUndo)
                {
                    // The target is the Web.config file in the application's root folder.
                    Platform.Business.SCWServiceAPI.ConfigureAppserver(HttpRuntime.AppDomainAppPath + "Web.config",
                                                                       useWindowsAuthForSSRS,
                                                                       reportServerDir,
                                                                       useSSLForReports, 
                                                                       serviceAccountName, 
                                                                       servicePassword, 
                                                                       isToRestartIIS);
                }
                else
                {
                    throw new Exception(" The user '" + serviceAccountName + "' fail to login in Appserver (" + System.Net.Dns.GetHostName() + "). Unknown user or bad password");
                }
            }
        }

        [WebMethod]
        public void ConfigureWithoutCheckingTrustedIPWithPort(bool useWindowsAuthForSSRS, string reportServerDir, bool useSSLForReports, string serviceAccountName, string servicePassword, bool isToRestartIIS, string reportServerPort)
        {
            using (var wi = new WindowsImpersonation())
            {
                var haveToUndo = wi.ImpersonateValidUser(serviceAccountName, servicePassword, 8);
                if (haveToUndo)
                {
                    string serverConfigFile = HttpRuntime.AppDomainAppPath + "Web.config";

                    // A null or empty port uses the overload without a port, so the method then
                    // behaves like ConfigureWithoutCheckingTrustedIP.
                    if(string.IsNullOrEmpty(reportServerPort))
                    { 
                        Platform.Business.SCWServiceAPI.ConfigureAppserver(serverConfigFile,
                                                                           useWindowsAuthForSSRS,
                                                                           reportServerDir,
                                                                           useSSLForReports,
                                                                           serviceAccountName,
                                                                           servicePassword,
                                                                           isToRestartIIS);
                    }
                    else
                    {
                        Platform.Business.SCWServiceAPI.ConfigureAppserver(serverConfigFile,
                                                                           useWindowsAuthForSSRS,
                                                                           reportServerDir,
                                                                           useSSLForReports,
                                                                           serviceAccountName,
                                                                           servicePassword,
                                                                           isToRestartIIS, 
                                                                           reportServerPort);
    
                    }
                    
                }
                else
                {
                    throw new Exception(" The user '" + serviceAccountName + "' fail to login in Appserver (" + Environment.MachineName + "). Unknown user or bad password");
                }
            }
        }

        [WebMethod]
        public void Configure(bool useWindowsAuthForSSRS, string reportServerDir, bool useSSLForReports, string serviceAccountName, string servicePassword, bool isToRestartIIS)
        {
            // The trust check runs before any logon attempt, so an untrusted caller is rejected
            // without impersonation.
            if (!ReportingAPIController.IsTrustedRequest(HttpContext.Current.Request))
            {
                throw new Exception("Access to to API is denied");
            }

            using (var wi = new WindowsImpersonation())
            {
                var haveToUndo = wi.ImpersonateValidUser(serviceAccountName, servicePassword, 8);
                if (haveToUndo)
                {
                    Platform.Business.SCWServiceAPI.ConfigureAppserver(HttpRuntime.AppDomainAppPath + "Web.config",
                                                                       useWindowsAuthForSSRS, reportServerDir,
                                                                       useSSLForReports, serviceAccountName, servicePassword,
                                                                       isToRestartIIS);
                }
                else
                {
                    throw new Exception(" The user '" + serviceAccountName + "' fail to login in Appserver (" + System.Net.Dns.GetHostName() + "). Unknown user or bad password");
                }
            }
        }

        [WebMethod]
        public bool IsAdministrator(string accountName, string servicePassword, out string errorMsg)
        {
            // An out parameter must be assigned on every path, so it starts empty and is filled
            // only when the logon fails.
            errorMsg = "";
            using (var wi = new WindowsImpersonation())
            {
                var haveToUndo = wi.ImpersonateValidUser(accountName, servicePassword, 8);
                if (haveToUndo)
                {
                    // Called while the supplied account is impersonated.
                    return Platform.Business.SCWServiceAPI.IsAdministrator();
                }
                else
                {
                    errorMsg = "The user '" + accountName + "' fail to login in Appserver (" + System.Net.Dns.GetHostName() + "). Unknown user or bad password";
                }


                return false;
            }

        }

    }

    internal static partial class ReportingAPIController
    {
        private static string _configDBConnecstring = "";

        /// <summary>
        /// Accepts the caller at once if its raw address passes IsTrustedHost. Otherwise it
        /// reverse-resolves the address, requires the host name to pass IsTrustedHost, then
        /// forward-resolves that name and accepts only if one result equals the caller's address. A
        /// failed DNS lookup throws rather than returning false.
        /// </summary>
        public static bool IsTrustedRequest(HttpRequest httpRequest)
        {
            if (IsTrustedHost(httpRequest.UserHostAddress))
            {
                return true;
            }
            var hostName = System.Net.Dns.GetHostByAddress(httpRequest.UserHostAddress).HostName;
            if (!IsTrustedHost(hostName))
            {
                return false;
            }
            var callerAddress = System.Net.IPAddress.Parse(httpRequest.UserHostAddress);
            foreach (var address in System.Net.Dns.GetHostAddresses(hostName))
            {
                if (address.Equals(callerAddress))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
