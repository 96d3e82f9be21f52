/*
 * Stores LDAP configurations as rows whose Data column holds the wizard JSON, and runs a
 * synchronization from the directory into business object records. PerformSynchronizationByName
 * loads a configuration row, and SyncSettings turns its JSON into credentials, a search node,
 * filters and a record mapping. A paged subtree search then collects every entry, and
 * SyncProfileData writes one record per entry and stores the counts on the configuration row. The
 * policy and certificate methods each write to their rows on their own.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DataLayer;
using JsonReadWrite;
using Newtonsoft.Json.Linq;
using SaaS.Shared;
using SaaS.WebUI.LDAP;
using SaaS.WebUI.src.LDAP;
using ServiceManager.DirectoryService.LdapConnectionService;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// The LDAP directory configurations of the tenant and their synchronization into business objects.
    /// </summary>
    public static class LdapService
    {
        private const string LdapConfigurationTable = "Frs_ops_ldap_configuration";
        /// <summary>
        /// Number of entries requested per page of the directory search; each response's cookie
        /// requests the next page, until the server returns an empty cookie.
        /// </summary>
        private const int PageSize = 500;

        /// <summary>
        /// Names the business object that entries become and which of its fields is matched to
        /// which directory attribute; SyncSettings fills in its defaults.
        /// </summary>
        public class BusinessObjectToLdapDirectoryMapping
        {
            public string BusinessObjectRef { get; set; }

            public string BusinessObjectIdField { get; set; }

            public string DirectoryIdField { get; set; }
        }

        /// <summary>
        /// Uses the caller's connection rather than opening its own; CreatedDateTime and
        /// LastModDateTime get the same instant.
        /// </summary>
        public static void InsertWizardData(IConnection connection, string recId, string name, string configurationType, string jsonData, bool isEnabled)
        {
            var now = DateTime.UtcNow;
            var insert = new Insert(LdapConfigurationTable) { Connection = connection };
            insert.SetValue("RecId", recId);
            insert.SetValue("Name", name);
            insert.SetValue("ConfigurationType", configurationType);
            insert.SetValue("Data", jsonData);
            insert.SetValue("IsEnabled", isEnabled);
            insert.SetValue("CreatedDateTime", now);
            insert.SetValue("LastModDateTime", now);
            insert.Execute();
        }

        /// <summary>
        /// Exactly one matching row is expected; zero or several rows changed raise
        /// LdapServiceException.
        /// </summary>
        public static void UpdateWizardData(IConnection connection, string recId, string name, string configurationType, string jsonData, bool isEnabled)
        {
            var update = new Update(LdapConfigurationTable) { Connection = connection };
            update.SetValue("Name", name);
            update.SetValue("ConfigurationType", configurationType);
            update.SetValue("Data", jsonData);
            update.SetValue("IsEnabled", isEnabled);
            update.SetValue("LastModDateTime", DateTime.UtcNow);
            update.AddWhere(r => r.tf["RecId"] == (DataValue)recId);
            if (update.Execute() != 1)
            {
                throw new LdapServiceException(S._S("LDAP configuration {0} was not found.", recId));
            }
        }

        /// <summary>The configuration's wizard data as a dynamic object (isPolicyUpdated false unless the data says so), or null.</summary>
        public static dynamic GetLdapConfigurationByRecId(string recId, ISessionContext sessionContext)
        {
            // A null JSON gives null; an empty string gives an object that holds only
            // isPolicyUpdated = false.
            string json = LDAPPasswordHelper.LoadWizardJson(recId, sessionContext);
            if (json == null)
            {
                return null;
            }
            var data = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
            data["isPolicyUpdated"] = data.Value<bool?>("isPolicyUpdated") ?? false;
            return data;
        }

        /// <summary>Keeps the policy that the trusted agent answered (its payload and id) as the data of that configuration.</summary>
        public static void UpdateLdapConfigurationData(string content, ISessionContext sessionContext)
        {
            var policy = JObject.Parse(content);
            // The id is read from id or policyId in any letter case, and its hyphens are removed,
            // so "ab-12" becomes "ab12".
            string recId = ((string)policy.GetValue("id", StringComparison.OrdinalIgnoreCase) ?? (string)policy.GetValue("policyId", StringComparison.OrdinalIgnoreCase) ?? string.Empty).Replace("-", "");
            string json = LDAPPasswordHelper.LoadWizardJson(recId, sessionContext);
            // With no stored JSON for that id, nothing is written.
            if (json == null)
            {
                return;
            }
            var data = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
            // The stored copy sets isPolicyUpdated back to false and keeps the whole answer under
            // policy, written as compact JSON.
            data["isPolicyUpdated"] = false;
            data["policy"] = policy;
            using (var connection = new Connection(sessionContext))
            {
                var update = new Update(LdapConfigurationTable) { Connection = connection };
                update.SetValue("Data", data.ToString(Newtonsoft.Json.Formatting.None));
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)recId);
                update.Execute();
            }
        }

        /// <summary>
        /// Reads a configuration's wizard JSON: the directory (server, userName, password, AuthType, EncryptionMethod, openLdap,
        /// domain), the node searched (baseDn), the filter (filters, default every person), the entries left out
        /// (excludedObjects: DNs separated by ';'; excludedFilters) and the mapping (businessObject, businessObjectIdField,
        /// directoryIdField).
        /// </summary>
        public static void SyncSettings(string requestJson, ISessionContext sessionContext, out SaasDictionary<string, object> data, out LdapCredentials credentials,
            out string node, out string filters, out string excludedObjects, out BusinessObjectToLdapDirectoryMapping mappingInfo, out string excludedFilters)
        {
            // Keys are case-insensitive, so "Server" in the JSON still answers text("server").
            var settings = new SaasDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in JsonObject.JsonToDictionary(requestJson))
            {
                settings[pair.Key] = pair.Value;
            }
            data = settings;

            // Missing, null or empty settings give the fallback; any other value passes through
            // Convert.ToString.
            Func<string, string, string> text = (key, fallback) =>
            {
                object value;
                string s = settings.TryGetValue(key, out value) ? Convert.ToString(value) : null;
                return string.IsNullOrEmpty(s) ? fallback : s;
            };
            bool openLdap;
            // openLdap is on only when it parses as the boolean true, so "True" or "true" turn it
            // on and "yes" does not.
            credentials = new LdapCredentials
            {
                RecId = text("RecId", null),
                Server = text("server", null),
                UserName = text("userName", null),
                Password = text("password", null),
                Domain = text("domain", null),
                AuthType = text("AuthType", null),
                EncryptionMethod = text("EncryptionMethod", null),
                OpenLdapAuth = bool.TryParse(text("openLdap", "false"), out openLdap) && openLdap
            };
            // The password helper receives the credentials and the raw settings before the server
            // check runs.
            LDAPPasswordHelper.EnsurePasswordDecrypted(credentials, data);
            // A missing server stops the sync here, before any search is made.
            if (string.IsNullOrEmpty(credentials.Server))
            {
                throw new LdapServiceException(S._S("The LDAP configuration names no server."));
            }

            node = text("baseDn", string.Empty);
            filters = text("filters", "(objectClass=person)");
            excludedObjects = text("excludedObjects", string.Empty);
            excludedFilters = text("excludedFilters", string.Empty);
            // Without mapping keys, entries become Profile#Employee records matched on LoginID,
            // against uid for OpenLDAP and sAMAccountName otherwise.
            mappingInfo = new BusinessObjectToLdapDirectoryMapping
            {
                BusinessObjectRef = text("businessObject", "Profile#Employee"),
                BusinessObjectIdField = text("businessObjectIdField", "LoginID"),
                DirectoryIdField = text("directoryIdField", credentials.OpenLdapAuth ? "uid" : "sAMAccountName")
            };
        }

        /// <summary>
        /// Creates or updates one record of the mapped business object for each entry found: the record whose id field
        /// holds the entry's id attribute, with the fields of the configuration's fieldMappings (field: attribute).
        /// </summary>
        public static void SyncProfileData(string refId, string settingName, LdapCredentials credentials, string node, string filters, string excludedObjects,
            BusinessObjectToLdapDirectoryMapping mappingInfo, string excludedFilters, ISessionContext sessionContext, LadpSyncResults results, string requestId, string trustedAgentId)
        {
            // fieldMappings are read again from the stored JSON of refId, not from the settings
            // passed in; a missing or non-object value leaves only the id field to write.
            var data = JsonObject.JsonToDictionary(LDAPPasswordHelper.LoadWizardJson(refId, sessionContext) ?? "{}");
            object mappingValue;
            var fieldMappings = data.TryGetValue("fieldMappings", out mappingValue) && mappingValue is IDictionary<string, object>
                ? ((IDictionary<string, object>)mappingValue).ToDictionary(p => p.Key, p => Convert.ToString(p.Value))
                : new Dictionary<string, string>();
            // Excluded DNs are trimmed and compared ignoring case.
            var excluded = new HashSet<string>((excludedObjects ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
            // A reference without '#' gets one appended, and the table is the part before it:
            // "Profile#Employee" gives table Profile, and "Incident" becomes "Incident#" with
            // table Incident.
            string objectType = mappingInfo.BusinessObjectRef.Contains("#") ? mappingInfo.BusinessObjectRef : mappingInfo.BusinessObjectRef + "#";
            string tableName = objectType.Split('#')[0];

            int created = 0, updated = 0, failed = 0;
            var errors = new List<string>();
            // The entries of every searched node are handled in one pass.
            foreach (var entry in results.SyncResult.Values.SelectMany(e => e))
            {
                // An entry is skipped when its DN is excluded or lies under an excluded DN:
                // excluding "OU=Temp,DC=ex" also skips "CN=A,OU=Temp,DC=ex".
                if (excluded.Contains(entry.DistinguishedName) || excluded.Any(x => entry.DistinguishedName.EndsWith("," + x, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                string id = First(entry, mappingInfo.DirectoryIdField);
                // Entries without the id attribute are skipped and are not counted.
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                var values = new SerializableDictionary<string, object>();
                foreach (var mapping in fieldMappings)
                {
                    // A mapped attribute that the entry lacks is written as an empty string.
                    values[mapping.Key] = First(entry, mapping.Value) ?? string.Empty;
                }
                // This is set after the mappings, so the directory id wins if a mapping names the
                // same field.
                values[mappingInfo.BusinessObjectIdField] = id;

                // an update names the values it read, as the save checks them against the record's (data conflict)
                var original = new SerializableDictionary<string, object>();
                // FindRecord fills original with the record's current values of these fields and
                // returns its RecId, or null when no record holds the id.
                string recId = FindRecord(tableName, mappingInfo.BusinessObjectIdField, id, values.Keys, original, sessionContext);
                // A new record is saved under the placeholder key (new1), and each entry is saved
                // in its own batch.
                var item = new SaveDataItem { op = recId == null ? "insert" : "update", objectId = recId ?? "(new1)", objectType = objectType, values = values, originalValues = original };
                var response = SaveBatch.SaveDataExecuteAction(sessionContext, true, new Dictionary<string, SaveDataItem> { [item.objectId] = item }, null, new ExecuteAction(), null, new List<PromptData>());
                // Any status other than OK counts as failed and keeps the id together with the
                // error text; the loop goes on with the next entry.
                if (response.status != "OK")
                {
                    failed++;
                    errors.Add(id + ": " + response.errors?.GetMessageText());
                }
                else if (recId == null)
                {
                    created++;
                }
                else
                {
                    updated++;
                }
            }

            // The summary is written even when nothing was found; in that case it reads "0
            // created, 0 updated, 0 failed".
            using (var connection = new Connection(sessionContext))
            {
                var update = new Update(LdapConfigurationTable) { Connection = connection };
                update.SetValue("LastSyncDateTime", DateTime.UtcNow);
                update.SetValue("LastSyncStatus", string.Format("{0} created, {1} updated, {2} failed", created, updated, failed) + (errors.Count > 0 ? ": " + string.Join("; ", errors) : string.Empty));
                update.AddWhere(r => r.tf["RecId"] == (DataValue)refId);
                update.Execute();
            }
        }

        /// <summary>Synchronizes the named configuration: searches its node of the directory (paged) and syncs the entries found.</summary>
        public static void PerformSynchronizationByName(string configurationName, ISessionContext sessionContext)
        {
            // If several configurations share the name, the last row read is used; if none
            // matches, LdapServiceException is raised.
            string recId = null, json = null;
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };
                query.AddTable(LdapConfigurationTable);
                query.AddFields("RecId", "Data");
                query.AddWhere(r => r.tf["Name"] == (DataValue)configurationName);
                foreach (Record record in query)
                {
                    recId = record.tf["RecId"].GetString();
                    json = record.tf["Data"].FetchString();
                }
            }
            if (recId == null)
            {
                throw new LdapServiceException(S._S("LDAP configuration {0} was not found.", configurationName));
            }

            SaasDictionary<string, object> data;
            LdapCredentials credentials;
            string node, filters, excludedObjects, excludedFilters;
            BusinessObjectToLdapDirectoryMapping mappingInfo;
            // An empty Data column is read as an empty object, so SyncSettings then stops on the
            // missing server.
            SyncSettings(string.IsNullOrEmpty(json) ? "{}" : json, sessionContext, out data, out credentials, out node, out filters, out excludedObjects, out mappingInfo, out excludedFilters);
            // The row's RecId replaces any RecId found in the JSON.
            credentials.RecId = recId;

            // Exclusions are folded into one AND filter: filters (objectClass=person) with
            // excludedFilters (title=x) give (&(objectClass=person)(!(title=x))).
            string filter = string.IsNullOrEmpty(excludedFilters) ? filters : "(&" + filters + "(!" + excludedFilters + "))";
            var entries = new List<SearchResultEntry>();
            using (var connection = credentials.CreateConnection())
            {
                var manager = LdapManager.CreateLdapManager(credentials);
                // One paging control is reused for every request; its cookie is copied from each
                // response so that the next request continues where the last page stopped.
                var paging = new PageResultRequestControl(PageSize);
                while (true)
                {
                    var response = manager.SendRequest(connection, node, filter, SearchScope.Subtree, new DirectoryControl[] { paging });
                    entries.AddRange(response.Entries.Cast<SearchResultEntry>());
                    var page = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                    // The search ends when the response has no paging control or its cookie is
                    // empty.
                    if (page == null || page.Cookie.Length == 0)
                    {
                        break;
                    }
                    paging.Cookie = page.Cookie;
                }
            }

            // The entries of every page are kept in memory under the node before any record is
            // written.
            var results = new LadpSyncResults { SyncResult = new Dictionary<string, List<SearchResultEntry>> { [node] = entries } };
            // The configuration RecId is also passed as the request id, and no trusted agent id is
            // given.
            SyncProfileData(recId, configurationName, credentials, node, filters, excludedObjects, mappingInfo, excludedFilters, sessionContext, results, recId, null);
        }

        /// <summary>
        /// Keeps a provider's certificate (the LDAPS validation or SAML signing certificate) on its provider record: the first
        /// argument names the provider or, from the SAML metadata import, is its RecId.
        /// </summary>
        public static void InsertCertificateAttachment(string providerName, string certificateName, X509Certificate certificate, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var update = new Update("Bradalin_AuthenticationProvider") { Connection = connection };
                // GetRawCertData gives the certificate's raw encoded bytes; every provider row
                // that matches by Name or by RecId is overwritten.
                update.SetValue("Certificate", certificate.GetRawCertData());
                update.AddWhere(r => r.tf["Name"] == (DataValue)providerName || r.tf["RecId"] == (DataValue)providerName);
                update.Execute();
            }
        }

        /// <summary>
        /// Returns null for an empty attribute name, a missing attribute or one with no values; a
        /// multi-valued attribute gives only its first value, read as a string.
        /// </summary>
        private static string First(SearchResultEntry entry, string attribute)
        {
            if (string.IsNullOrEmpty(attribute) || !entry.Attributes.Contains(attribute) || entry.Attributes[attribute].Count == 0)
            {
                return null;
            }
            return (string)entry.Attributes[attribute].GetValues(typeof(string))[0];
        }

        /// <summary>
        /// Reads RecId plus the given fields of the first record whose idField equals id, copying
        /// their values into values, with null for database nulls. No match returns null and leaves
        /// values unchanged. Each call opens its own connection.
        /// </summary>
        private static string FindRecord(string tableName, string idField, string id, ICollection<string> fields, IDictionary<string, object> values, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };
                query.AddTable(tableName);
                query.AddFields(new[] { "RecId" }.Concat(fields).ToArray());
                query.AddWhere(r => r.tf[idField] == (DataValue)id);
                foreach (Record record in query)
                {
                    foreach (var field in fields)
                    {
                        values[field] = record.tf[field].IsNull() ? null : record.tf[field].GetValue();
                    }
                    return record.tf["RecId"].GetString();
                }
            }
            return null;
        }
    }
}
