/*
 * Reads the RemoteControl table to obtain a JWT token for a device from an EPM core's token URL,
 * and to look up that core's remote-control URL. GetToken scans rows whose EPMCore matches the
 * given core, ignoring case, for a user name and stored password, and decrypts the password
 * through CentralConfigHelper. It then enumerates the query again, filtered to the same core, and
 * posts the device name to the row's JWTTokenURL with those credentials. Each method opens its own
 * connection per call. GetToken logs and rethrows failures, while GetRemoteControlURL logs them
 * and returns null.
 */
using RestSharp;
using System;
using System.Net;
using System.Security.Policy;
using ServiceManager.Logging;
using ServiceManager.Shared;
using DataLayer;
using System.Web.Services.Protocols;
using System.Linq;
using SaaS.WebUI.RestAPI.Interfaces;
using System.Security.Cryptography.X509Certificates;


namespace SaaS.WebUI.RestAPI.Helpers
{
    public class RemoteControlHelper : IRemoteControl
    {
        /// <summary>
        /// Shared static logger for info messages; the catch blocks create their own LogAccess for
        /// error entries.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        public string GetToken(ISessionContext sessionContext, string deviceName, string epmCore)
        {
            try
            {
                CentralConfigHelper centralConfigHelper = new CentralConfigHelper();

                using (IConnection connection = (IConnection)new Connection(sessionContext))
                {
                    string username = null;
                    string password = null;
                    // Set from a matching row's RecId and used below as the sign that a row for
                    // this core was read.
                    string encryptionKey = null;
                    Query query = new Query(null);
                    query.Connection = connection;

                    QuerySyntax.Table rcTable = new QuerySyntax.Table("RemoteControl");
                    query.AddTable(rcTable);

                    query.AddField("UserName");
                    query.AddField("Password");
                    query.AddField("EPMCore");
                    query.AddField("JWTTokenURL");
                    query.AddField("SendEncryptedCredentials");
                    query.AddField("RecId");

                    foreach (Record record in query)
                    {
                        // Rows for other EPM cores are skipped with an ordinal, case-insensitive
                        // comparison.
                        if (!string.Equals(record.tf["EPMCore"].FetchString(), epmCore, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        username = record.tf["UserName"].FetchString();
                        password = record.tf["Password"].FetchString();
                        encryptionKey = record.tf["RecId"].FetchString();
                        _logger.LogInfo(SubSystemID.RSA, new LoggingContext(sessionContext.ApplicationID()), "Remote Control RecId " + encryptionKey);

                        // Only a row with both a user name and a password stops the scan. A
                        // matching row with either value blank lets the loop move on, and a later
                        // matching row overwrites username, password and encryptionKey.
                        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                        {
                            try
                            {
                                password = centralConfigHelper.DecryptData(password, sessionContext.ApplicationID());
                                break;
                            }
                            catch (SoapException)
                            {
                                _logger.LogInfo(SubSystemID.RSA, new LoggingContext(sessionContext.ApplicationID()), "Error occurred while decrypting password.");
                                break;
                            }
                        }
                    }

                    // Throws only when a matching row was read but the last-read credentials are
                    // blank. When no row matches, encryptionKey stays null and control falls
                    // through to the second loop, which finds nothing.
                    if (encryptionKey != null && (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)))
                    {
                        throw new Exception("UserName or Password is empty. Please save the EPM Remote Control details.");
                    }

                    // The query is enumerated again, and the body returns or throws on the first
                    // matching row. So the token URL comes from the first matching row, while the
                    // credentials come from the row the first loop stopped at.
                    foreach (Record record in query.Where(row => string.Equals(row.tf["EPMCore"].FetchString(), epmCore, StringComparison.OrdinalIgnoreCase)))
                    {
                        // ServicePointManager settings are static and process-wide, so they affect
                        // every later connection in the process that relies on them, not only this
                        // request.
                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        string jwtTokenUrl = record.tf["JWTTokenURL"].FetchString();

                        var options = new RestClientOptions(jwtTokenUrl)
                        {
                            Credentials = new NetworkCredential(username, password)
                        };

                        using (RestClient client = new RestClient(options))
                        {
                            RestRequest restRequest = new RestRequest();

                            restRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded; charset=utf-8");
                            // The request body is "=##" plus the device name plus "#"; for device
                            // "PC01" it is "=##PC01#".
                            restRequest = restRequest.AddParameter("application/xml", $"=##{deviceName}#", ParameterType.RequestBody);
                            // Blocks the calling thread until the POST completes.
                            var response = client.ExecutePostAsync(restRequest).Result;
                            if (!response.IsSuccessful)
                            {
                                _logger.LogInfo(SubSystemID.RSA, new LoggingContext(sessionContext.ApplicationID()), "ErrorMessage from EPM " + response.ErrorMessage);
                                throw new Exception(response.ErrorMessage, response.ErrorException);
                            }
                            // The raw response body is returned as the token, without parsing.
                            return response.Content;
                        }
                    }
                    // Reached only when no row matches the EPM core, after which GetToken returns
                    // null.
                    _logger.LogInfo(SubSystemID.RSA, new LoggingContext(sessionContext.ApplicationID()), "No record found to send to EPM");
                }

                return null;
            }
            catch (Exception ex)
            {
                LogAccess lOgAccess = new LogAccess();
                lOgAccess.LogError("APP-RCH-04720", SubSystemID.RSA, new LoggingContext(sessionContext.ApplicationID()), ex, "RemoteControlHelper- Exception found at GetToken");
                // A bare throw rethrows the same exception with its stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Returns RemoteControlURL1 of the first row whose EPMCore matches epmCore, ignoring case.
        /// It returns null when no row matches, and also after logging any exception, which is not
        /// rethrown.
        /// </summary>
        public string GetRemoteControlURL(ISessionContext sessionContext, string epmCore)
        {
            try
            {
                using (IConnection connection = (IConnection)new Connection(sessionContext))
                {
                    Query query = new Query(null);
                    query.Connection = connection;

                    QuerySyntax.Table rcTable = new QuerySyntax.Table("RemoteControl");
                    query.AddTable(rcTable);

                    query.AddField("RemoteControlURL1");
                    query.AddField("EPMCore");

                    foreach (Record record in query.Where(row => string.Equals(row.tf["EPMCore"].FetchString(), epmCore, StringComparison.OrdinalIgnoreCase)))
                    {
                        return record.tf["RemoteControlURL1"].FetchString();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                LogAccess lOgAccess = new LogAccess();
                lOgAccess.LogError("APP-RCH-04721", SubSystemID.RSA, new LoggingContext(sessionContext.ApplicationID()), ex, "RemoteControlHelper- Exception found at GetRemoteControlURL");
            }

            return null;
        }
    }
}
