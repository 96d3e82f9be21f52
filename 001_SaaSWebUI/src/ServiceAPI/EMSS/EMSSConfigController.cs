/*
 * Reads, saves and probes the single EMSS web service configuration row. Reads and saves first
 * check that the configuration table exists; with no table, a read returns null and a save does
 * nothing. A save calls the read to choose between inserting a new row and updating the existing
 * one, then runs and commits a transaction. The connection test is independent of storage: it
 * sends a GET to the service's help path and turns the outcome, including any exception, into a
 * result object.
 */
using System;
using DataLayer;
using JsonReadWrite;
using SaaS.WebUI.Action;
using System.Collections.Generic;
using System.IO;
using System.Net;
using DataLayer.Ide;

namespace SaaS.WebUI.ServiceAPI.EMSS
{
    public class EMSSConfigController
    {
        /// <summary>
        /// The tag key is appended to the table name; schema checks pass the name through
        /// TrimEnd('#'), which strips any trailing '#' characters first.
        /// </summary>
        private const string EMSSConfigTableRef = "Bradalin_def_integration_emss_config" + DataLayer.S.TagKey;

        /// <summary>
        /// Returns null when the table is missing or has no rows; otherwise maps only the first
        /// row.
        /// </summary>
        public static EMSSConfiguration GetEMSSConfig(ISessionContext sessionContext)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                if (!SchemaQuery.TableExists(connection, EMSSConfigTableRef.TrimEnd('#'), false))
                {
                    return null;
                }
                var query = new ObjectQuery(sessionContext) { Connection = connection };
                query.AddTable(EMSSConfigTableRef);
                query.AddFields(EMSSConfigTableRef, new[] { "RecId", "EMSSWebServiceURL", "EMSSWebServiceUserName", "EMSSWebServicePassword" });

                EMSSConfiguration emssConfiguration = null;
                foreach (Record r in query)
                {
                    emssConfiguration = new EMSSConfiguration();
                    emssConfiguration.RecId = (string)r.of[EMSSConfigTableRef, "RecId"];
                    emssConfiguration.EMSSWebServiceURL = (string)r.of[EMSSConfigTableRef, "EMSSWebServiceURL"];
                    emssConfiguration.EMSSWebServiceUserName = (string)r.of[EMSSConfigTableRef, "EMSSWebServiceUserName"];
                    emssConfiguration.EMSSWebServicePassword = (string)r.of[EMSSConfigTableRef, "EMSSWebServicePassword"];
                    // Stops after the first record, so any further rows are ignored.
                    break;
                }

                return emssConfiguration;
            }
        }

        public static void SaveEMSSConfig(EMSSConfiguration config, ISessionContext sessionContext)
        {
            var data = new Dictionary<string, object> {
                { "EMSSWebServiceURL", config.EMSSWebServiceURL },
                { "EMSSWebServiceUserName", config.EMSSWebServiceUserName },
                { "EMSSWebServicePassword", config.EMSSWebServicePassword }
            };

            using (Connection connection = new Connection(sessionContext))
            {
                if (!SchemaQuery.TableExists(connection, EMSSConfigTableRef.TrimEnd('#'), false))
                {
                    return;
                }
                using (ObjectTransaction transaction = new ObjectTransaction(sessionContext, connection))
                {
                    // Saving and committing
                    SaveResponseErrors portalErrors = new SaveResponseErrors();

                    SaveAndActionResponse result = new SaveAndActionResponse();

                    // GetEMSSConfig opens its own connection; a null result means no row exists
                    // yet, so an insert is queued instead of an update.
                    var currentConfig = GetEMSSConfig(sessionContext);
                    if (currentConfig == null)
                    {
                        // Fixed placeholder id passed for the new row.
                        var recId = "NewEMSSConfig";
                        transaction.AddInsert(true, EMSSConfigTableRef, recId, data, portalErrors);
                    }
                    else
                    {
                        var recId = currentConfig.RecId;
                        transaction.AddUpdate(EMSSConfigTableRef, recId, data, portalErrors);
                    }

                    transaction.Execute(result.errors, new ExecuteAction(), result);

                    // Throwing here skips Commit, so a save with reported errors is not committed.
                    if (result.errors.HasErrors())
                    {
                        throw new Exception(S._S("Error saving EMSS Configuration. {0}", result.errors.GetMessageText()));
                    }

                    transaction.Commit();
                }
            }
        }

       
        public static EMSSTestResult TestEMSSConnection(EMSSConfiguration config)
        {
            if (string.IsNullOrEmpty(config.EMSSWebServiceURL))
            {
                return new EMSSTestResult { success = false, message = "Invalid Url: empty" };
            }

            // Probes the help path under the configured base address, unescaping percent-encoded
            // characters in the combined string.
            string url = System.Uri.UnescapeDataString(config.EMSSWebServiceURL + "/help");

            try
            {
                WebRequest request = WebRequest.Create(url);
                // Ten-second timeout; exceeding it throws and is reported through the catch below.
                request.Timeout = 10000;
                request.Method = "GET";
                // Credentials are attached only when a non-blank user name is configured;
                // otherwise the request goes without them.
                if (!String.IsNullOrWhiteSpace(config.EMSSWebServiceUserName))
                {
                    request.Credentials = ScriptActionAPI.Web.WebServiceFactory.GetNetworkCredential(config.EMSSWebServiceUserName, config.EMSSWebServicePassword);
                }

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        // Reads the body to the end so the full response is received before
                        // success is reported; the content itself is discarded.
                        sr.ReadToEnd();
                    } 
                }
                
                return new EMSSTestResult { success = true, message = "Successfully connected."};
            }
            catch (Exception ex)
            {
                // Any failure, from URL parsing to HTTP errors raised by GetResponse, becomes a
                // failed result carrying the exception message instead of propagating.
                return new EMSSTestResult { success = false, message = "Failed to connect due to: " + ex.Message };
            }
        }

        private static bool DoesEMSSConfigTableExist(ISessionContext sessionContext)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                return SchemaQuery.TableExists(connection, EMSSConfigTableRef.TrimEnd('#'), false);
            }
        }
    }

    public class EMSSTestResult
    {
        public bool success;
        public string message = "";
    }

    public class EMSSConfiguration
    {
        /// <summary>
        /// Row identifier that SaveEMSSConfig takes from the stored row to target the update.
        /// </summary>
        public string RecId { get; set; }
        public string EMSSWebServiceURL { get; set; }
        public string EMSSWebServiceUserName { get; set; }
        public string EMSSWebServicePassword { get; set; }

    }
}
