/*
 * More admin web methods: tenant feature flags and modules through the central config service,
 * integration status, composite contracts, the active metadata project cookie, saving a metadata
 * package as a file attachment, metadata and database revision numbers, and the child business
 * objects shown in the admin tree. Most methods check the session and admin rights and then
 * delegate to a service or controller. The file also holds helpers and static state used across
 * the partial class: DifferencesCore, which collects value differences and renders them as an HTML
 * table, a generic Pair holder, the audit field names that GetObjectData sorts last, the path
 * whitelist and logger used by IntegrationDownloadXslt, and a name-checking regular expression.
 */
using CentralConfig.Contract;
using DataLayer;
using DataLayer.CompositeObjects;
using DataLayer.Modularization;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using SaaS.WebUI.Context;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.MVC.DirectControllers;
using SaaS.WebUI.ServiceAPI;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Web.Script.Services;


namespace SaaS.WebUI.Services
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [GenerateScriptType(typeof(MetaDataDefinition.Revisions.R1.Currency))]
    public partial class AdminAPI : AdminUiWebService
    {
        /// <summary>
        /// Sets each named feature for the current tenant: true maps to Enabled and false to
        /// Disabled. Features are applied one call at a time, so an exception partway leaves the
        /// earlier ones already changed. The input dictionary is returned as received, not read
        /// back from the service.
        /// </summary>
        [WebMethod]
        public Dictionary<string, bool> UpdateFeatureSettings(Dictionary<string, bool> states)
        {
            SessionAssert();
            AdminRightsAssert();
            MetaDataChangeAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            IConfigServiceAPI api = ServiceFactory.GetService<IConfigServiceAPI>();
            foreach (var fState in states)
            {
                api.SetTenantFeatureState(SessionContext.ApplicationID(),
                    fState.Key,
                    fState.Value == true ? TenantFeatureState.Enabled : TenantFeatureState.Disabled);
            }
            return states;
        }

        /// <summary>
        /// Returns the tenant's module states as [name, description, enabled, stateId] rows that
        /// the client reads by position. The timer starts after SessionAssert; if anything throws
        /// before EndTimingAndWriteLog, no timing is logged.
        /// </summary>
        [WebMethod(Description = "Get supported modules", EnableSession = false)]
        public List<object[]> GetModuleRecords()
        {
            SessionAssert();
            LogHelper.LogHelperBlockTimer logHelper = new LogHelper.LogHelperBlockTimer(SessionContext, "AdminAPI:GetModuleRecords");
            AdminRightsAssert();
            var modules = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantModuleStates(SessionContext.ApplicationID());
            var reVal = new List<object[]>(modules.Length);
            foreach (var module in modules)
                reVal.Add(new object[] { module.ModuleName, module.ModuleDescription, module.Enabled, module.ModuleStateId });
            logHelper.EndTimingAndWriteLog();
            return reVal;
        }

        /// <summary>
        /// Lists the modules returned by GetTenantModules, which takes no tenant argument, as [id,
        /// name] rows.
        /// </summary>
        [WebMethod(Description = "Get a list of available modules", EnableSession = false)]
        public List<object[]> GetModules()
        {
            SessionAssert();
            LogHelper.LogHelperBlockTimer logHelper = new LogHelper.LogHelperBlockTimer(SessionContext, "AdminAPI:GetModules");
            AdminRightsAssert();
            var modules = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantModules();
            var reVal = new List<object[]>(modules.Length);
            reVal.AddRange(modules.Select(module => new object[] { module.Id, module.Name }));
            logHelper.EndTimingAndWriteLog();
            return reVal;
        }

        /// <summary>
        /// Finds the active tenant whose TenantUrl equals the session's application id, ignoring
        /// case under the current culture, and links the module to that tenant's record id. When no
        /// tenant matches, nothing is inserted and no error is raised; when one does,
        /// NotifyModularizationChanges is called for the application.
        /// </summary>
        [WebMethod(Description = "Add module to tenant", EnableSession = false)]
        public void InsertTenantModule(string moduleRecId, bool enabled)
        {
            SessionAssert();
            LogHelper.LogHelperBlockTimer logHelper = new LogHelper.LogHelperBlockTimer(SessionContext, "AdminAPI:InsertTenantModule");
            AdminRightsAssert();
            var svcAPI = ServiceFactory.GetService<IConfigServiceAPI>();
            var tenant = svcAPI.GetActiveTenants().FirstOrDefault(tenConfig =>
                    tenConfig.TenantUrl.Equals(SessionContext.ApplicationID(), StringComparison.CurrentCultureIgnoreCase));
            if (tenant != null)
            {
                svcAPI.InsertTenantModule(tenant.TenantRecordID, moduleRecId, enabled);
                ModularizationUtils.NotifyModularizationChanges(SessionContext.ApplicationID(), SessionContext);
            }
            logHelper.EndTimingAndWriteLog();
        }

        /// <summary>
        /// Unlike InsertTenantModule this updates by application id directly, with no tenant
        /// lookup, and then calls NotifyModularizationChanges the same way. The timer is labelled
        /// ActivateModule.
        /// </summary>
        [WebMethod(Description = "Activete/Deactivate module", EnableSession = false)]
        public void EnableModule(string moduleRecId, bool enabled)
        {
            SessionAssert();
            LogHelper.LogHelperBlockTimer logHelper = new LogHelper.LogHelperBlockTimer(SessionContext, "AdminAPI:ActivateModule");
            AdminRightsAssert();
            ServiceFactory.GetService<IConfigServiceAPI>().UpdateTenantModuleState(SessionContext.ApplicationID(), moduleRecId, enabled);
            ModularizationUtils.NotifyModularizationChanges(SessionContext.ApplicationID(), SessionContext);
            logHelper.EndTimingAndWriteLog();
        }

        [WebMethod]
        public IntegrationStatusResponse GetIntegrationStatus(string integrationId, string startDateTime)
        {
            SessionAssert();
            AdminRightsAssert();

            var result = IntegrationController.GetIntegrationStatus(integrationId, startDateTime, SessionContext);

            return result;
        }

        [WebMethod]
        public object[] GetCompositeContractTypes()
        {
            SessionAssert();
            AdminRightsAssert();
            object[] reVal = CompositeContractController.GetCompositeContractTypes(SessionContext).ToArray();
            return reVal;
        }

        [WebMethod]
        public List<string[]> GetContractImplementors(string contractName)
        {
            SessionAssert();
            AdminRightsAssert();
            // Each implementor name is wrapped in a one-item array so the client receives rows,
            // e.g. "A" becomes ["A"].
            var contracts = CompositeContractController.GetContractImplementors(contractName, SessionContext).Select(t => new[] { t });
            return contracts.ToList();
        }

        /// <summary>
        /// The active metadata project is chosen through the OpsProject cookie sent back on the
        /// response; ContextConverter turns the data-layer cookie into an HttpCookie that can be
        /// added to it.
        /// </summary>
        [WebMethod]
        public void SetActiveMetadataProject(string projectId)
        {
            SessionAssert();
            AdminRightsAssert();
            var cookie = DataLayer.CookieController.CreateCookie("OpsProject", projectId, null, null);
            var httpCookie = ContextConverter.Convert(cookie);
            Context.Response.Cookies.Add(httpCookie);
        }


        /// <summary>
        /// Copies package packageId into a new file-type package whose content is stored as an
        /// attachment. Steps in order: check the source exists and is not already a file package,
        /// export its metadata plus pre-actions through MetadataManager, rename it and strip
        /// Predicate and PostActions, store the XML as an attachment, then insert the new package
        /// record with its aspects. Every failure returns (false, message) instead of throwing, and
        /// a failed package insert also deletes the attachment created just before.
        /// </summary>
        [WebMethod]
        public KeyValuePair<bool, string> SavePackageAsAttachment(string packageId, string packageName, string description)
        {
            SessionAssert();
            AdminRightsAssert();
            AdminPackage package = null;
            // information validation
            using (var con = new Connection(SessionContext))
            {
                package = ChangeLogger.GetPackage(con, packageId);
                if (package == null)
                {
                    var errorMsg = S._S("Unable to save package into file: ") + S._S("Source package does not exist");
                    return new KeyValuePair<bool, string>(false, errorMsg);
                }
                // A package of type "file" is rejected; the comparison is exact and
                // case-sensitive.
                if (package.Type == "file")
                {
                    var errorMsg = S._S("Unable to save package into file: ") + S._S("Source package is already a file type package");
                    return new KeyValuePair<bool, string>(false, errorMsg);
                }
            }

            // get package data to save into attachment
            HashSet<string> flagNames = new HashSet<string>
            {
                packageId,      // package itself
                "GetChangeLogPackage"   // pre-actions
            };

            // The data flags ask for the package itself and for its change-log pre-actions;
            // ToCompact is false so the full metadata comes back.
            var metaManager = new MetadataManager();
            var metaRequest = new MetadataRequest { SessionCookie = SessionContext.SessionKey(), DataFlags = flagNames, ToCompact = false };
            var result = metaManager.GetMetadataWithInvoke(metaRequest);
            // status validation
            if (result.Status != HttpAuthStatus.OK)
            {
                var errorMsg = S._S("Unable to save package into file: ") + result.ErrorMessage;
                return new KeyValuePair<bool, string>(false, errorMsg);
            }

            // One timestamp serves both the default description and InsertPackage, so the two show
            // the same moment. It is formatted as yyyy-MM-dd-HH-mm-ss followed by the literal text
            // " UTC".
            var timestamp = DateTime.Now;
            var predicateStr = timestamp.ToString("yyyy-MM-dd-HH-mm-ss UTC");
            // Names over 100 characters are cut to the first 100, e.g. a 120-character name keeps
            // characters 0 to 99; the cut name is used for the package, the attachment and the
            // success message.
            var fileName = packageName;
            // change name if too long
            if (fileName.Length > 100) fileName = fileName.Substring(0, 100);
            // generate new id
            var newPackageId = Guid.NewGuid().ToString("N");

            // remove old values, and set new values for needed attributes
            result.Metadata.SetAttributeValue("Name", fileName);
            // Predicate is read before it is removed so its value can be copied onto the new
            // package record; the null-conditional Remove covers metadata that has no Predicate.
            var predicateAttribute = result.Metadata.Attribute("Predicate");
            predicateAttribute?.Remove();
            // PostActions is detached from the exported XML, but the element is kept in
            // postActionsElement so ReadPostActions can still read it; when there is none,
            // ReadPostActions receives null.
            var postActionsElement = result.Metadata.Element("PostActions");
            if (postActionsElement != null)
                result.Metadata.Element("PostActions").Remove();
            // read post-actions
            var milestones = MetadataManager.ReadPostActions(postActionsElement);
            // save data into attachment
            var attachmentName = string.Format(result.Metadata.Name == "Package" ? "{0}.MetadataPackage" : "{0}.MetadataPatch", fileName);
            // The attachment name ends in .MetadataPackage when the root element is named Package
            // and .MetadataPatch otherwise. newPackageId goes into AttachmentInsert here and
            // becomes the RecId of the package record later, which links the two.
            string attachmentId;
            try
            {
                var backContext = SaaS.WebUI.Context.ContextConverter.Convert(Context);
                // The metadata XML is stored as UTF-8 bytes, and handle1.ID holds the new
                // attachment id once Execute returns.
                var handle1 = new AttachmentInsert(new MemoryStream(Encoding.UTF8.GetBytes(result.Metadata.ToString())), attachmentName, newPackageId, string.Empty, SessionContext) { SaveType = "" };
                handle1.Execute();
                attachmentId = handle1.ID;
            }
            catch (Exception e)
            {
                // failed -> error info
                var errorMsg = S._S("Unable to add attachment when saving package into file") + ": " + e.Message;
                return new KeyValuePair<bool, string>(false, errorMsg);
            }
            // generate description automatically if needed
            var newDescrition = description;
            // An empty or null description is replaced with one naming the source package and the
            // timestamp.
            if (string.IsNullOrEmpty(description))
                newDescrition = string.Format("this is package saved from package '{0}' on {1} UTC", package.Name, predicateStr);
            // insert new package record
            var metaPackage = new AdminPackage
            {
                RecId = newPackageId,
                Name = fileName,
                Description = newDescrition,
                IsOpen = true,
                Type = "file",
                TypeValid = "FBD9ADB4441A442CA84521A7202E9D64",
                AttachmentId = attachmentId,
                ParentLinkRecId = packageId,
                ParentLinkCategory = "Bradalin_ops_package",
                Predicate = predicateAttribute != null ? predicateAttribute.Value : string.Empty
            };
            // Entries from milestones.Item1 get IsUninstalled false and entries from Item2 get
            // true; each gets a fresh record id and the new package id.
            var metaPackageAspects = new List<PackageAspect>();
            metaPackageAspects.AddRange(milestones.Item1.Select(a => new PackageAspect { PackageId = newPackageId, IsUninstalled = false, RecId = ODB.NewGuid(SessionContext.ApplicationID()), Aspect = a }));
            metaPackageAspects.AddRange(milestones.Item2.Select(a => new PackageAspect { PackageId = newPackageId, IsUninstalled = true, RecId = ODB.NewGuid(SessionContext.ApplicationID()), Aspect = a }));
            try
            {
                MetadataManager.InsertPackage(SessionContext, metaPackage, metaPackageAspects, timestamp);
            }
            catch (Exception e)
            {
                //failed -> delete attachment, error info
                var ac = SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                // The attachment created above is removed on its own connection; an exception from
                // that delete is caught and dropped, so the message returned is always the insert
                // error.
                using (var con = new Connection(SessionContext))
                {
                    try
                    {
                        AttachmentsController.DeleteAttachment(con, ac, attachmentId);
                    }
                    catch (Exception x)
                    {

                    }
                }
                var errorMsg = S._S("Unable to add package when saving package into file") + ": " + e.Message;
                return new KeyValuePair<bool, string>(false, errorMsg);
            }
            // package save message
            var retMessage = S._S("Successfully saved. The package name is ") + fileName;
            return new KeyValuePair<bool, string>(true, retMessage);
        }

        /// <summary>
        /// Returns [id, name] pairs for the tree entries TreeAdminController finds for query.
        /// </summary>
        [WebMethod(Description = "Return list of business objects that have layout", EnableSession = false)]
        public IEnumerable<string[]> GetTreeMetaList(string query)
        {
            SessionAssert();
            return TreeAdminController.GetTreeMetaList(query, SessionContext).Select(li => new[] { li.Id, li.Name }).ToArray();
        }


        [WebMethod]
        public int GetMetaRevision()
        {
            return MetaCompatibilityController.Instance.GetMetaRevision(SessionContext.ApplicationID());
        }

        /// <summary>
        /// The connection is built from the application id rather than the full session context and
        /// is disposed once the revision is read.
        /// </summary>
        [WebMethod]
        public int GetDBRevision()
        {
            using (var con = new Connection(SessionContext.ApplicationID()))
            {
                return MetaDBMaintain.GetDBRevision(con);
            }
        }

        /// <summary>
        /// Writes MetaRevision straight onto the Tenants rows whose TenantId equals tenantId,
        /// through a direct Update with no change-log entry.
        /// </summary>
        [WebMethod]
        public void SetTenantMetaRevision(string tenantId, int metaRevision)
        {
            SessionAssert();
            AdminRightsAssert();
            using (var connection = new Connection(SessionContext))
            using (var update = new Update("Tenants"))
            {
                update.Connection = connection;
                update.SetValue("MetaRevision", metaRevision);
                update.AddWhere(r => r.tf["TenantId"] == tenantId);
                update.Execute();
            }
        }

        #region Admin UI new tree

        /// <summary>
        /// Returns [TableRef, DesignerName, DisplayName] for non-system business objects whose
        /// TableRef starts with ParentTableRef, ignoring case, excluding the parent itself, sorted
        /// by DisplayName. An empty or blank ParentTableRef yields an empty list.
        /// </summary>
        [WebMethod(Description = "Return list of child business objects for any group buisness objects excluding the parent business object", EnableSession = false)]
        public List<string[]> GetChildBusinessObjectsFilterByNameAndParent(string ParentTableRef)
        {
            SessionAssert();
            AdminRightsAssert();
            var allTableMetaData = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(SessionContext);
            var tableMetaData = allTableMetaData.Where(brief => !string.IsNullOrWhiteSpace(ParentTableRef) && brief.TableRef.StartsWith(ParentTableRef, StringComparison.OrdinalIgnoreCase) && !brief.System && brief.TableRef != ParentTableRef);

            var tableMetaDataList = tableMetaData.Select(businesObject => new[] { businesObject.TableRef, businesObject.DesignerName, businesObject.DisplayName }).ToList();
            tableMetaDataList.Sort((a, b) => a[2].CompareTo(b[2]));

            return tableMetaDataList;
        }
        #endregion
        #region Differences class
        /// <summary>
        /// Collects differences keyed by name and renders them as an HTML table. compare and
        /// compareProp record a difference and return false when values differ, and true when they
        /// match. add keeps one entry per key, overwriting an earlier one, so the last difference
        /// recorded for a key wins.
        /// </summary>
        public class DifferencesCore
        {
            protected Dictionary<string, diff> diffs = new Dictionary<string, diff>();
            /// <summary>
            /// The string overload keeps values as given; the object overload stores their
            /// ToString() results. Both show null as the escaped text &amp;lt;null&amp;gt;.
            /// </summary>
            protected void add(string key, string v1, string v2)
            {
                if (!diffs.ContainsKey(key))
                {
                    diffs.Add(key, new diff(v1, v2, null));
                }
                else
                {
                    diffs[key] = new diff(v1, v2, null);
                }
            }
            protected void add(string key, object v1, object v2)
            {
                if (!diffs.ContainsKey(key))
                {
                    diffs.Add(key, new diff(v1, v2, null));
                }
                else
                {
                    diffs[key] = new diff(v1, v2, null);
                }
            }
            /// <summary>
            /// Null becomes the HTML-escaped text "&lt;null&gt;" so it shows literally inside
            /// report markup.
            /// </summary>
            public static string nvl(object o)
            {
                if (o == null)
                    return "&lt;null&gt;";
                return o.ToString();
            }
            /// <summary>
            /// Two nulls count as equal; otherwise v1.Equals(v2) decides, so boxed 1 and boxed 1L
            /// differ because Int32.Equals(object) is true only for another Int32.
            /// </summary>
            protected bool compare(string key, object v1, object v2)
            {
                if (v1 == null && v2 == null) return true;
                if (v1 != null && v2 != null && v1.Equals(v2)) return true;
                add(key, v1, v2);
                return false;
            }
            /// <summary>
            /// Reads the named public field or property from both objects by reflection on o1's
            /// type, then compares the two values the same way compare does. It throws when the
            /// name matches no public member, more than one, or something other than a field or
            /// property, such as a method. o2 is read through o1's FieldInfo or PropertyInfo, so it
            /// must be of a type that has that member.
            /// </summary>
            protected bool compareProp(string property, object o1, object o2)
            {
                var t1 = o1.GetType();
                var m1 = t1.GetMember(property);
                if (m1.Length == 0) throw new System.ApplicationException(string.Format(CultureInfo.InvariantCulture, "Object does not support '{0}' property", property));
                if (m1.Length > 1) throw new System.ApplicationException(string.Format(CultureInfo.InvariantCulture, "More than one '{0}' property has been found", property));
                if (m1[0].MemberType == System.Reflection.MemberTypes.Field)
                {
                    var f1 = (System.Reflection.FieldInfo)m1[0];
                    var v1 = f1.GetValue(o1);
                    var v2 = f1.GetValue(o2);
                    if (v1 == null)
                    {
                        if (v2 == null) return true;
                        add(property, v1, v2);
                    }
                    else
                    {
                        if (v2 == null)
                        {
                            add(property, v1, v2);
                        }
                        else
                        {
                            if (!v1.Equals(v2))
                            {
                                add(property, v1, v2);
                            }
                            else return true;
                        }
                    }
                    return false;
                }
                else if (m1[0].MemberType == System.Reflection.MemberTypes.Property)
                {
                    var p1 = (System.Reflection.PropertyInfo)m1[0];
                    // An empty index array reads the property as a plain, non-indexed property.
                    var v1 = p1.GetValue(o1, new object[0]);
                    var v2 = p1.GetValue(o2, new object[0]);
                    if (v1 == null)
                    {
                        if (v2 == null) return true;
                        add(property, v1, v2);
                    }
                    else
                    {
                        if (v2 == null)
                        {
                            add(property, v1, v2);
                        }
                        else
                        {
                            if (!v1.Equals(v2))
                            {
                                add(property, v1, v2);
                            }
                            else return true;
                        }
                    }
                    return false;
                }
                throw new System.ApplicationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Problems with '{0}' property", property));
            }
            /// <summary>
            /// Sets the action on diffs.Last(), the final entry in the dictionary's enumeration;
            /// Last() throws InvalidOperationException when no difference has been recorded.
            /// </summary>
            protected void SetAction(string a)
            {
                diffs.Last().Value.action = a;
            }
            /// <summary>
            /// Returns an empty string when nothing was recorded. Otherwise it builds a bordered
            /// table with a title row spanning every column, a header row and one row per
            /// difference; bAction adds a fourth Action column. An empty value is written as
            /// &amp;nbsp; so the cell still shows.
            /// </summary>
            public string Report(string title, string value1title, string value2title, bool bAction)
            {
                if (diffs.Count == 0)
                {
                    return "";
                }
                StringBuilder stB = new StringBuilder();
                if (bAction)
                {
                    stB.AppendFormat("<table border='1' cellspacing='0'><tr><td colspan='4'>{0}</td></tr>", title);
                    stB.AppendFormat("<tr><td style='padding: 1px 5px 1px 5px;'>Property</td><td style='padding: 1px 5px 1px 5px;'>{0}</td><td style='padding: 1px 5px 1px 5px;'>{1}</td><td style='padding: 1px 5px 1px 5px;'>Action</td></tr>", value1title, value2title);
                    foreach (KeyValuePair<string, diff> kvp in diffs)
                    {
                        stB.AppendFormat("<tr><td style='padding: 1px 5px 1px 5px;'>{0}</td><td style='padding: 1px 5px 1px 5px;'>{1}</td><td style='padding: 1px 5px 1px 5px;'>{2}</td><td style='padding: 1px 5px 1px 5px;'>{3}</td></tr>", kvp.Key, kvp.Value.v1 == "" ? "&nbsp;" : kvp.Value.v1, kvp.Value.v2 == "" ? "&nbsp;" : kvp.Value.v2, kvp.Value.action);
                    }
                }
                else
                {
                    stB.AppendFormat("<table border='1' cellspacing='0'><tr><td colspan='3'>{0}</td></tr>", title);
                    stB.AppendFormat("<tr><td style='padding: 1px 5px 1px 5px;'>Property</td><td style='padding: 1px 5px 1px 5px;'>{0}</td><td style='padding: 1px 5px 1px 5px;'>{1}</td></tr>", value1title, value2title);
                    foreach (KeyValuePair<string, diff> kvp in diffs)
                    {
                        stB.AppendFormat("<tr><td style='padding: 1px 5px 1px 5px;'>{0}</td><td style='padding: 1px 5px 1px 5px;'>{1}</td><td style='padding: 1px 5px 1px 5px;'>{2}</td></tr>", kvp.Key, kvp.Value.v1 == "" ? "&nbsp;" : kvp.Value.v1, kvp.Value.v2 == "" ? "&nbsp;" : kvp.Value.v2);
                    }
                }
                // A spacer div follows the table so consecutive reports do not touch.
                stB.Append("</table><div>&nbsp;</div>");
                return stB.ToString();
            }
            /// <summary>
            /// Display strings for one difference; nulls become &amp;lt;null&amp;gt; in the
            /// constructors, so Report tells null apart from an empty string, which it shows as
            /// &amp;nbsp;.
            /// </summary>
            protected class diff
            {
                public string v1;
                public string v2;
                public string action;
                public diff(string s1, string s2, string act)
                {
                    v1 = s1 == null ? "&lt;null&gt;" : s1;
                    v2 = s2 == null ? "&lt;null&gt;" : s2;
                    action = act;
                }
                public diff(object s1, object s2, string act)
                {
                    v1 = s1 == null ? "&lt;null&gt;" : s1.ToString();
                    v2 = s2 == null ? "&lt;null&gt;" : s2.ToString();
                    action = act;
                }
            }
        }
        public partial class FieldDifferences : DifferencesCore
        {
            public bool bLeftChanged;
            public bool bRightChanged;
        }

        #endregion

        private partial class Pair<firstT, secondT>
        {
            public Pair() { }
            /// <summary>
            /// The copy constructor copies both members as they are; reference-typed members end up
            /// shared with the source rather than cloned.
            /// </summary>
            public Pair(Pair<firstT, secondT> o)
            {
                first = o.first;
                second = o.second;
            }
            public Pair(firstT f, secondT s)
            {
                first = f;
                second = s;
            }

            public firstT first;
            public secondT second;
        }

        public class InsertValidationListResult
        {
            public String Id;
            public DateTime LastModDateTime;
        }

        /// <summary>
        /// The four audit columns that GetObjectData sorts after all others and leaves out of
        /// AllFieldsCount. The list is static, so every request uses the same instance.
        /// </summary>
        public static List<string> auditFieldNames = new List<string>
        {
            "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime"
        };

        /// <summary>
        /// Folder prefixes IsWhiteListedPath accepts; the trailing backslash stops a sibling folder
        /// whose name merely starts with the same text from matching.
        /// </summary>
        private static readonly String[] s_whitelistedPaths = new string[] { @"C:\Temp\Bradalin_Integration\" };

        /// <summary>
        /// These fields are static, so their values are shared by every request handled in the
        /// process.
        /// </summary>
        private static AdminAPI.CheckAllBusinessObjectsStateEnum CheckAllBusinessObjectsState = AdminAPI.CheckAllBusinessObjectsStateEnum.NotRunning;
        private static List<MessageLog> messageLog = null;
        private static object lockingObject = new object();
        static DateTime? StartProcessing = null;

        /// <summary>
        /// Whole-string match of word characters (letters, digits, underscore), whitespace,
        /// parentheses and dots; e.g. "Status (Old).v2" matches while "A-B" and "" do not.
        /// nameErrorTemplate is the message whose {0} is filled with the kind of name being
        /// checked.
        /// </summary>
        private static Regex validationListNameValidationRegex = new Regex(@"^[\w\s()\.]+$");
        private static String nameErrorTemplate = "{0} name must be non-empty and contain only alphanumeric characters, _, ., (, or )";

        /// <summary>
        /// Shared logger that IntegrationDownloadXslt writes its path-rejection info entry and its
        /// error entries to.
        /// </summary>
        static LogAccess _logAccess = new LogAccess();
    }
}
