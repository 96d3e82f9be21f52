/*
 * Manages the EPM integration settings: probing a web address, loading the stored configuration
 * with its API keys, and saving it. GetEPMIntegrationConfig combines the keys filtered to the EPM
 * group with the first configuration row, and substitutes an empty configuration when none is
 * stored. Loading keys has a side effect: when the group has no keys, a default key is created,
 * along with the group if it is missing, and the key is tied to a fixed admin role and user.
 * Saving reads the current row to choose between insert and update, then executes and commits a
 * transaction, throwing when the transaction reports errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.APIKeys;
using SaaS.WebUI.Action;
using Authorization = global::DataLayer.Security.Authorization;

namespace SaaS.WebUI.ServiceAPI.EPM
{
    public class EPMConfigController
    {
        /// <summary>
        /// Queried without any table-exists check, so reads and saves assume the table is present.
        /// </summary>
        private const string EPMConfigTableRef = "Integration_Config#";
        /// <summary>
        /// Group name used both to filter existing keys and to create the group and the default
        /// key.
        /// </summary>
        private const string EPMIntegrationApiGroupName = "EPM Integration";

        public static EPMUrlTestResult TestUrlConnection(string webAddress)
        {
            if (string.IsNullOrEmpty(webAddress))
            {
                return new EPMUrlTestResult { success = false, message = "Invalid Url: empty" };
            }

            // Percent-encoded characters are unescaped before parsing and requesting.
            string url = System.Uri.UnescapeDataString(webAddress);
            Uri parsedUrl;
            // The scheme check applies only when the string parses as an absolute URI; anything
            // else falls through to WebRequest.Create, which throws, and the catch reports it as a
            // failure.
            if (Uri.TryCreate(url, UriKind.Absolute, out parsedUrl)
                && parsedUrl.Scheme != Uri.UriSchemeHttp && parsedUrl.Scheme != Uri.UriSchemeHttps)
            {
                return new EPMUrlTestResult { success = false, message = "Invalid Url: only http and https are supported" };
            }

            try
            {
                WebRequest request = WebRequest.Create(url);
                // Twenty-second timeout, twice the EMSS probe; no credentials are sent.
                request.Timeout = 20000;
                request.Method = "GET";
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        // The body is read fully and discarded; only reaching the end without an
                        // exception counts as success.
                        sr.ReadToEnd();
                    }
                }

                return new EPMUrlTestResult { success = true, message = "Successfully connected." };
            }
            catch (Exception ex)
            {
                return new EPMUrlTestResult { success = false, message = "Failed to connect due to: " + ex.Message };
            }
        }

        public static EPMIntegrationConfigResponse GetEPMIntegrationConfig(ISessionContext sessionContext)
        {
            return new EPMIntegrationConfigResponse()
            {
                APIKeyList = GetAPIKeys(sessionContext),
                EpmConfig = GetEPMConfiguration(sessionContext) ?? new EPMConfiguration()
            };
        }

        private static List<string[]> GetAPIKeys(ISessionContext sessionContext)
        {
            // Index 4 of each key row holds the group name, matching the last element of the row
            // built by NewDefaultAPIKey.
            var apiKeys = APIKeysManagement.GetAPIKeysByGroup(sessionContext).Where(a => a[4] == EPMIntegrationApiGroupName).ToList();
            var count = apiKeys.Count();
            // With no EPM key yet, one is created and appended, so a successful call always
            // returns at least one key.
            if (count == 0)
            {
                var defaultKey = NewDefaultAPIKey(sessionContext);
                apiKeys.Add(defaultKey);
            }

            return apiKeys;
        }

        private static string[] NewDefaultAPIKey(ISessionContext sessionContext)
        {
            // Group rows carry the name at index 0.
            var group = APIKeysManagement.GetAPIKeyGroups(sessionContext).Where(a => a[0] == EPMIntegrationApiGroupName).FirstOrDefault();

            if (group == null)
            {
                // Add EPM Integration API Group
                APIKeysManagement.SaveAPIKeyGroup(null, EPMIntegrationApiGroupName, "EPM Integration API Key Group", sessionContext);
            }

            string description = "EPM Integration API Key";
            string recid = ODB.NewGuid();

            // The group is already saved at this point, so a missing admin role or user throws
            // after the group exists but before any key is inserted; the key is bound to that role
            // and to the same account's user record.
            var roleData = SecurityAdministration.GetAdminRoleName(sessionContext, "bradalin.admin");
            if (roleData == null)
            {
                throw new InvalidOperationException("Admin role not found.");
            }

            var userRecId = Authorization.GetUserBusinessObjectID("bradalin.admin", sessionContext);
            if (string.IsNullOrEmpty(userRecId))
            {
                throw new InvalidOperationException("Admin user not found.");
            }

         
            // first generate a new default key 
            APIKeysManagement.InsertAPIKey(new APIKeyData() {
                GroupName = EPMIntegrationApiGroupName,
                RecId = recid,
                Activated = true,
                InternalCodeTag = "EPMIntegrationAPIGroup",
                Description = description,
                RoleRecId = roleData.RecId,
                UserRecId = userRecId
            }, sessionContext);

            // Mirrors the key row layout: id, description, an empty third field, the activated
            // flag as text, and the group name at index 4.
            return new string[] { recid, description, "", "True", EPMIntegrationApiGroupName};
        }

        public static EPMConfiguration GetEPMConfiguration(ISessionContext sessionContext)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext) { Connection = connection };
                query.AddTable(EPMConfigTableRef);
                query.AddFields(EPMConfigTableRef, new[] { "RecId", "WebServiceAddress", "IntegrationUserId", "IntegrationPassword", "ISMStatusUpdateURL", "CurrentAPIKey" });

                EPMConfiguration ePMConfiguration = null;
                // Only the first row is mapped; any later rows are ignored, and no rows yields
                // null.
                foreach (Record r in query)
                {
                    ePMConfiguration = new EPMConfiguration();
                    ePMConfiguration.RecId = (string)r.of[EPMConfigTableRef, "RecId"];
                    ePMConfiguration.WebServiceAddress = (string)r.of[EPMConfigTableRef, "WebServiceAddress"];
                    ePMConfiguration.IntegrationUserId = (string)r.of[EPMConfigTableRef, "IntegrationUserId"];
                    ePMConfiguration.IntegrationPassword = (string)r.of[EPMConfigTableRef, "IntegrationPassword"];
                    ePMConfiguration.ISMStatusUpdateURL = (string)r.of[EPMConfigTableRef, "ISMStatusUpdateURL"];
                    ePMConfiguration.CurrentAPIKey = (string)r.of[EPMConfigTableRef, "CurrentAPIKey"];
                    break;
                }

                return ePMConfiguration;
            }
        }

        public static void SaveEPMConfig(EPMConfiguration config, ISessionContext sessionContext)
        {
            var data = new Dictionary<string, object> {
                { "WebServiceAddress", config.WebServiceAddress },
                { "IntegrationUserId", config.IntegrationUserId },
                { "IntegrationPassword", config.IntegrationPassword },
                { "CurrentAPIKey", config.CurrentAPIKey },
                { "ISMStatusUpdateURL", config.ISMStatusUpdateURL }
            };

            using (Connection connection = new Connection(sessionContext))
            {
                using (ObjectTransaction transaction = new ObjectTransaction(sessionContext, connection))
                {
                    // Saving and committing
                    SaveResponseErrors portalErrors = new SaveResponseErrors();

                    SaveAndActionResponse result = new SaveAndActionResponse();
                    string recId;

                    // A null current configuration means no row exists, so the placeholder id is
                    // passed for an insert; otherwise the existing row id is updated.
                    var currentConfig = GetEPMConfiguration(sessionContext);
                    if (currentConfig == null)
                    {
                        recId= "NewEPMConfig";
                        transaction.AddInsert(true, EPMConfigTableRef, recId, data, portalErrors);
                    }
                    else
                    {
                        recId = currentConfig.RecId;
                        transaction.AddUpdate(EPMConfigTableRef, recId, data, portalErrors);
                    }
                    
                    transaction.Execute(result.errors, new ExecuteAction(), result);

                    // Errors stop the save before Commit and surface as an exception with the
                    // collected messages.
                    if (result.errors.HasErrors())
                    {
                        throw new Exception(S._S("Error saving EPM Configuration. {0}", result.errors.GetMessageText()));
                    }

                    transaction.Commit();
                }
            }
        }

    }

    public class EPMUrlTestResult
    {
        public bool success;
        public string message = "";
    }

    public class EPMIntegrationConfigResponse
    {
        public EPMIntegrationConfigResponse()
        {
            this.APIKeyList = new List<string[]>();
        }

        public EPMConfiguration EpmConfig { get; set; }
        /// <summary>
        /// String rows of API keys, with the group name at index 4.
        /// </summary>
        public List<string[]> APIKeyList { get; set; } 
    }

    public class EPMConfiguration
    {
        /// <summary>
        /// Row identifier; SaveEPMConfig reads it from storage and does not use the value set here.
        /// </summary>
        public string RecId { get; set; }
        public string WebServiceAddress { get; set; }
        public string IntegrationUserId { get; set; }
        public string IntegrationPassword { get; set; }
        public string CurrentAPIKey { get; set; }
        public string ISMStatusUpdateURL { get; set; }
    }
}
