/*
 * Exposes ASMX web methods for the admin UI: a paged object picker, IPCM settings, and the
 * integration hub. The hub covers business-object name lists, table metadata, connections, common
 * connections, services and repositories, mappings, integrations, schedules, upload limits and
 * remote timeouts. Almost every method first calls SessionAssert(500), and most also call
 * AdminRightsAssert, then delegate to IPCMController, IntegrationController or IntegrationHelper
 * with SessionContext. Most methods that create, update, delete or publish call
 * ChangeLogger.SetTxIdInSessionContext before delegating, so the resulting change is logged under
 * the session's transaction id. The name lists and the metadata lookup share one naming form: a
 * '.' becomes '#', or a trailing '#' is appended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Web;
using System.Web.Services;
using System.Configuration;
using System.Web.Security;
using ActionShared;
using ActionShared.Helpers.Integration;
using AppServer;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.IPCM;
using ServiceManager.ActionShared.CommonJSON;
using ServiceManager.AppServer.Contract;
using ServiceManager.Common.Integration;
using Microsoft.Data.SqlClient;
using ServiceManager.GridData;
using Uno.Authentication.Validation;
using ServiceManager.ActionShared.Helpers;
using ServiceManager.ActionShared.Helpers.Services;
using ServiceManager.Authentication.Sso;
using ServiceManager.ObjectMatching.Contract;
using SaaS.WebUI.AdminUI.Controllers;
using ServiceManager.LicenseService.Contract.RemoteLicensingManagement;

namespace SaaS.WebUI.Services
{
    using System.Collections.Generic;

    public partial class AdminAPI : AdminUiWebService
    {
        #region Select object methods

        /// <summary>
        /// Builds the data for an object-selection dialog: search data and workspace for
        /// linkTableRef, plus the first page of its grid. AddFields asks the grid for extra
        /// columns, and ExceptRecIds hides records with those RecIds from the list. Throws if the
        /// table has no grid definition or no table metadata.
        /// </summary>
        [WebMethod(Description = "Return list of objects for select", EnableSession = false)]
        public SelectData GetSelectData(string linkTableRef, string layoutName, string[] AddFields, string[] ExceptRecIds)
        {
            // res starts empty; data and workspace are filled first, and gridData is attached
            // last, after the grid query runs.
            SelectData res = new SelectData();

            // The session check and the admin-rights check come before any metadata or data is
            // loaded.
            SessionAssert(500);
            AdminRightsAssert();
            res.data      = FormService.InitSearchObjectData(SessionContext, linkTableRef);
            res.workspace = WorkspaceDef.GetWorkspaceData(linkTableRef, layoutName, SessionContext);

            // The grid definition is found from the table reference; without it no GridParams can
            // be built, so the call throws here with a localized message.
            IGridMetaData gridDef = MetadataUtils.FindByTableRef<IGridMetaData>(linkTableRef, SessionContext);
            if (gridDef == null)
                throw new Exception(string.Format(S._S("List is not found for table '{0}'."), linkTableRef));

            // A null AddFields stays null rather than becoming an empty list, so
            // GridParams.AddFields is left unset in that case.
            List<string> addFields = null;
            if (AddFields != null)
                addFields = AddFields.ToList();

            // Requests only the first page: StartRow 0 with PageSize 10.
            var gridParams = new Handlers.GridParams()
            {
                GridDefName = gridDef.Name,
                StartRow    = 0,
                PageSize    = 10,
                AddFields   = addFields
            };

            // Table metadata must exist for linkTableRef; this check comes after the grid lookup,
            // so a missing grid is reported first.
            if (DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(linkTableRef, SessionContext) == null)
                throw new Exception(S._S("Business object definition is not found: {0}", linkTableRef));
            // The exclusion filter is attached only when ExceptRecIds has at least one entry;
            // otherwise the grid query is built without it.
            if (ExceptRecIds != null && ExceptRecIds.Length > 0)
            {
                    // The callback is only stored here; it runs later, when GridData2.GetRows
                    // invokes OnBeforeQuery with the query and the current object table.
                    gridParams.OnBeforeQuery = (query, currentOT) =>
                    {
                        IObjectDef gridObjDef;
                        string tableRef = "";
                        string gridSQL = "";
                        // The grid's main object definition is resolved inside the callback; its
                        // RecId field supplies both the column name and the value formatting for
                        // each excluded id.
                        gridDef.GetMainObjectDef(SessionContext, out gridObjDef, out tableRef, out gridSQL);

                        IFieldMetaData RecIdField = ((ITableMetaData)gridObjDef).GetField(Consts.IssueRecId);

                        if (gridObjDef != null)
                        {
                            List<Pair<string, string>> pairs = new List<Pair<string, string>>();
                            foreach (string recId in ExceptRecIds)
                            {
                                // Each excluded id becomes one equality term, the RecId column
                                // reference of currentOT against the id formatted by
                                // GetDatabaseValueString; only the pair's Value is read
                                // afterwards.
                                pairs.Add(new Pair<string, string>("",  string.Format(" {0} = {1} ",  currentOT.GetColumnRef(RecIdField.Name), RecIdField.GetDatabaseValueString(recId))  ));
                            }
                            // Example: ExceptRecIds {A, B} gives ' col = a  OR  col = b ', where
                            // col is the RecId column and a, b are the formatted ids; the next
                            // step wraps this as WHERE( not (...)) so neither record is listed.
                            string whereClause = string.Join(" OR ", pairs.Select(x => x.Value).ToArray());
                            var parenthesisWhere = String.Format(@"WHERE( not ({0}))", whereClause);
                            query.Where.Merge(parenthesisWhere);
                        }
                    };
            }

            // Rows are fetched only after the exclusion callback is attached, and they are stored
            // inside the search data that is returned.
            res.data.gridData = Handlers.GridData2.GetRows(gridParams, SessionContext);
            return res;
        }


        #endregion

        #region IPCM Settings

        /// <summary>
        /// Get IPCM configuration with removed passwords
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public IPCMConfiguration GetIPCMConfigurationWithoutPassword()
        {
            // Unlike GetIPCMConfiguration, only the session is asserted here; admin rights are not
            // checked for this password-stripped variant.
            SessionAssert(500);
            return IPCMController.GetIPCMConfigurationWithoutPassword(SessionContext);
        }

        /// <summary>
        /// Get IPCM configuration
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public IPCMConfiguration GetIPCMConfiguration()
        {
            // Unlike the password-stripped variant, this one also asserts admin rights before
            // returning the configuration.
            SessionAssert(500);
            AdminRightsAssert();

            return IPCMController.GetIPCMConfiguration(SessionContext);
        }

        /// <summary>
        /// Save IPCM configuration
        /// </summary>
        /// <param name="settings"></param>
        [WebMethod]
        public void SaveIPCMConfiguration(IPCMConfiguration settings)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // When the read-only setting disables system settings, saving must also pass
            // MetaDataChangeAssert on top of the session and admin checks.
            if (ReadOnlySettings.disableSystemSettingsInROMode)
            {
                MetaDataChangeAssert();
            }

            // The change-log transaction id is set before the save, so the configuration write is
            // recorded under this session's transaction.
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            IPCMController.SaveIPCMConfiguration(SessionContext, settings);
        }
        #endregion

        #region Integration Hub
        /// <summary>
        /// Get Metadata table names for integration hub (including FRS)
        /// </summary>
        /// <returns>Metadata table names for integration hub (including FRS)</returns>
        /// <remarks>Original Web Service kept to maintain compatibility with older clients</remarks>
        [WebMethod(Description = "Return BO names - original web service")]
        public String[] IntegrationGetMetadataTableNames(string connType, string connDef)
        {
            // Entry point kept for older clients: it forwards with excludeValidationBO false, so
            // validation-only business objects are included.
            return IntegrationGetMetadataTableNamesWithFlag(connType, connDef, false);
        }

        /// <summary>
        /// Get Metadata table names for integration hub (including FRS)
        /// </summary>
        /// <param name="excludeValidationBO">exclude validation BOs</param>
        /// <returns>Metadata table names for integration hub (including FRS)</returns>
        [WebMethod(Description = "Return BO names with excludeValidationBO flag")]
        public String[] IntegrationGetMetadataTableNamesWithFlag(string connType, string connDef, bool excludeValidationBO)
        {
            // Forwards with returnDesignerName false, so each entry carries the '#' reference form
            // of the name.
            return IntegrationGetMetadataTableNamesWithFlags(connType, string.Empty, excludeValidationBO, false);
        }

        /// <summary>
        /// Get Metadata table names for integration hub (including FRS and Designer name instead of Reference name)
        /// </summary>
        /// <returns>Metadata table names for integration hub (including FRS and Designer name instead of Reference name)</returns>
        [WebMethod(Description = "Return BO designer names")]
        public String[] IntegrationGetMetadataTableDesignerNames(string connType)
        {
            // The designer-name listing keeps validation-only objects (exclude flag false) but
            // drops names that start with 'audit'.
            return IntegrationGetMetadataTableNamesWithFlags(connType, string.Empty, false, true);
        }

        /// <summary>
        /// Get Metadata table names for integration hub (including FRS)
        /// </summary>
        /// <param name="excludeValidationBO">exclude validation BOs</param>
        /// <param name="returnDesignerName">return Designer name instead of Reference name</param>
        /// <returns>Metadata table names for integration hub (including FRS)</returns>
        [WebMethod(Description = "Return BO names with excludeValidationBO & returnDesignerName flags")]
        public String[] IntegrationGetMetadataTableNamesWithFlags(string connType, string connDef, bool excludeValidationBO, bool returnDesignerName)
        {
            SessionAssert(500);
            AdminRightsAssert();

            var bonames = new List<string>();

            // Only FRS, Heat adapter and OData connection types produce names; connType is matched
            // by substring and must not be null. Any other type returns an empty array.
            if (connType.Contains("FRSConnectionDef") || connType.Contains("HeatAdapterConnectionDef") || connType.Contains("OData"))
            {
                // Brief business-object records supply the name, displayName and
                // pureValidationObject values read below.
                var bos = AppDesignCtrl.GetBriefBusinessObjects(SessionContext);
                var boname = string.Empty;
                foreach (var bo in bos)
                {
                    // An object is skipped only when it is a pure validation object and
                    // excludeValidationBO is true.
                    if (!bo.pureValidationObject || !excludeValidationBO)
                    {
                        // Reference form: every '.' becomes '#', so 'A.B' becomes 'A#B'; a name
                        // without a dot gets a trailing '#', so 'Incident' becomes 'Incident#'.
                        if (bo.name.Contains("."))
                        {
                            boname = bo.name.Replace('.', '#');
                        }
                        else
                        {
                            boname = bo.name + "#";
                        }

                        if (returnDesignerName)
                        {
                            // Exclude Audit objects for CMD
                            if (!bo.name.ToLowerInvariant().StartsWith("audit"))
                            {
                                // Entry layout is the display name, a run of spaces, the raw name
                                // in brackets, a comma, then the raw name again. For example,
                                // displayName 'Incident' with name 'Incident' gives 'Incident
                                // [Incident],Incident'.
                                bonames.Add(string.Format("{0}       [{1}],{1}", bo.displayName, bo.name));
                            }
                        }
                        else
                        {
                            // Same layout but with the '#' reference name, for example 'Incident
                            // [Incident#],Incident#'; audit objects are not filtered out in this
                            // branch.
                            bonames.Add(string.Format("{0}       [{1}],{1}", bo.displayName, boname));
                        }
                    }
                }
                // Sort alphabetically
                bonames.Sort(); 
            }

            // The sort compares whole entries, which begin with the display name, so the order
            // follows display names. The list is empty for unsupported connection types.
            return bonames.ToArray();
        }


        /// <summary>
        /// Get External type (FRS) Metadata table names
        /// </summary>
        [WebMethod(Description = "Return External BO names")]
        public String[] IntegrationGetExternalBONames(string connType)
        {
            SessionAssert(500);
            AdminRightsAssert();

            string[] bonames = new String[0];

            // Only FRS and Heat adapter types qualify here, not OData; any other type returns the
            // empty array created above.
            if (connType.Contains("FRSConnectionDef") || connType.Contains("HeatAdapterConnectionDef"))
            {
                // External business objects are the tables whose metadata has a non-null
                // ExternalData.
                var boCollection = DataLayer.Meta.Readonly.GetAll<ITableMetaData>(SessionContext).Where(x => x.ExternalData != null);
                // The display name comes first and the designer name is bracketed and repeated
                // after the comma, matching the layout of the other name lists; the result is
                // sorted in place.
                bonames = boCollection.Select(x => string.Format("{1}       [{0}],{0}", x.DesignerName, x.DisplayName)).ToArray();
                Array.Sort(bonames);
            }
            return bonames;
        }

        /// <summary>
        /// Get table definitions for integration hub
        /// </summary>
        /// <param name="tableNames">Integration list table names with delimiter ','</param>
        /// <returns>The array of corresponding table definitions</returns>
        [WebMethod]
        public TableMetaData[] IntegrationGetTableMetadata(string connType, string connDef, string tableNames)
        {
            SessionAssert(500);
            AdminRightsAssert();

            var tables = new List<TableMetaData>();

            // Accepted types are FRS, Heat adapter, and connTypes containing the full
            // 'ODataConnectionDef' substring. Anything else returns an empty array.
            if (connType.Contains("FRSConnectionDef") || connType.Contains("HeatAdapterConnectionDef") || connType.Contains("ODataConnectionDef"))
            {
                // tableNames is split on commas, so 'Incident,Frs.Change' looks up 'Incident#' and
                // 'Frs#Change'. Entries are not trimmed, so a space after a comma stays part of
                // the name.
                string[] BONames = tableNames.Split(',');
                foreach (string bo in BONames)
                {
                    string bName = bo;
                    // Names that already contain '#' are passed through unchanged, so entries
                    // taken in '#' form from the name lists work as they are.
                    if (bName.Contains("#") == false)
                    {
                        if (bName.Contains("."))
                        {
                            bName = bo.Replace('.', '#');
                        }
                        else
                        {
                            bName = bo + "#";
                        }
                    }

                    // Whatever the lookup returns is added in input order, one array slot for each
                    // requested name.
                    tables.Add(DataLayer.Meta.Readonly.Get<TableMetaData>(bName, SessionContext));
                }
            }
            return tables.ToArray();
        }

        /// <summary>
        /// Get integration connections without passwords
        /// </summary>
        /// <returns>List of connections</returns>
        [WebMethod]
        public List<ConnectionGridInfo> IntegrationGetConnectionGrid()
        {
            SessionAssert(500);
            AdminRightsAssert();
            return IntegrationController.getConnectionGrid(SessionContext);
        }

        [WebMethod]
        public List<CommonConnectionGridInfo> IntegrationGetCommonConnectionGrid()
        {
            SessionAssert(500);
            // Only quick-action rights are asserted here instead of admin rights, unlike the other
            // integration reads.
            QuickActionRightsAssert();
            return IntegrationController.getCommonConnectionGrid(SessionContext); ;
        }

        [WebMethod]
        public List<CommonServiceInfo> IntegrationGetCommonServiceList(string id)
        {
            SessionAssert(500);
            AdminRightsAssert();
            return IntegrationController.getCommonServiceList(id, SessionContext);
        }
        [WebMethod]
        public CommonServiceInfo IntegrationGetCommonServiceInfo(string id)
        {
            SessionAssert(500);
            AdminRightsAssert();
            return IntegrationController.getCommonServiceInfoById(id, SessionContext, false);
        }
        [WebMethod]
        public List<CommonRepositoryInfo> IntegrationGetCommonRepositoryByType(string type)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // This call passes a type filter; IntegrationGetCommonRepository below calls the same
            // controller method without one.
            return IntegrationController.getCommonRepository(SessionContext, type);
        }
        [WebMethod]
        public List<CommonRepositoryInfo> IntegrationGetCommonRepository()
        {
            SessionAssert(500);
            AdminRightsAssert();
            return IntegrationController.getCommonRepository(SessionContext);
        }

        /// <summary>
        /// Get integration connections with passwords
        /// </summary>
        /// <returns>List of connections</returns>
        [WebMethod]
        public List<ConnectionInfo> IntegrationGetConnections()
        {
            SessionAssert(500);
            AdminRightsAssert();

            return IntegrationController.getConnections(SessionContext, string.Empty);
        }

        [WebMethod]
        public string IntegrationGetTargetConnectionType(string connectionType)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // Although this method only reads a connection type, the transaction id is still set
            // before the controller call.
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return IntegrationController.getTargetConnectionType(connectionType, SessionContext);
        }

        [WebMethod]
        public List<MappingInfo> IntegrationGetMappings(string connectionId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            return IntegrationController.getMappings(connectionId, SessionContext);
        }

        [WebMethod]
        public IntegrationResponse IntegrationDeleteConnection(string connectionId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // Deletes share one pattern: assert the session and admin rights, set the transaction
            // id, then return the controller's IntegrationResponse unchanged.
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return IntegrationController.deleteConnection(connectionId, SessionContext);
        }
        [WebMethod]
        public IntegrationResponse IntegrationDeleteCommonConnection(string id)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return IntegrationController.deleteCommonConnection(id, SessionContext);
        }
        [WebMethod]
        public IntegrationResponse IntegrationDeleteCommonService(string id)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return IntegrationController.deleteCommonService(id, SessionContext);
        }
        [WebMethod]
        public IntegrationResponse IntegrationDeleteCommonRepository(string id)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return IntegrationController.deleteCommonRepository(id, SessionContext);
        }
        [WebMethod]
        public IntegrationResponse IntegrationDeleteFileConnection(string connectionId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return IntegrationController.deleteFileConnection(connectionId, SessionContext);
        }

        [WebMethod]
        public void IntegrationUpdateConnection(string connectionId, string connectionName, string serverName, string DBName, string login, string password, bool SSL, string settings)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // An empty or null password means keep the current one: it is read from the stored
            // connection for connectionId before the update. This lets clients change other fields
            // without sending the secret again.
            if (string.IsNullOrEmpty(password))
            {
                password = IntegrationHelper.getConnectionInfoById(connectionId, SessionContext).Password;
            }
            
            // This update passes version 0 and an empty XSLT; IntegrationUpdateConnectionNew
            // forwards the caller's version and XSLT instead.
            IntegrationController.updateConnection(connectionId, connectionName, serverName, DBName, login, password, SSL, settings, 0, string.Empty, SessionContext);
        }
        [WebMethod]
        public void IntegrationUpdateConnectionNew(string connectionId, string connectionName, string serverName, string DBName, string login, string password, bool SSL, string settings, int version, string xslt)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // Same keep-current-password rule as IntegrationUpdateConnection.
            if (string.IsNullOrEmpty(password))
            {
                password = IntegrationHelper.getConnectionInfoById(connectionId, SessionContext).Password;
            }

            IntegrationController.updateConnection(connectionId, connectionName, serverName, DBName, login, password, SSL, settings, version, xslt, SessionContext);
        }
        [WebMethod]
        public void IntegrationUpdateConnectionFromCommon(string connectionId, string connectionName, int version, string xslt)
        {
            // In case of Common connection Server info, DB info and settings are taken from Common Connection (with Common secrets).
            // XSLT does not support Secrets, therefore we have to replace the connection's XSLT with Common connection's one.
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // Server, database, login and password are sent empty, SSL false and settings null;
            // only the name, version and XSLT come from the caller.
            IntegrationController.updateConnection(connectionId, connectionName, "", "", "", "", false, null, version, xslt, SessionContext);
        }

        [WebMethod]
        public string IntegrationUpdateCommonConnection(string id, string name, string description, string type, string responseXml, string integrationId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return IntegrationController.updateCommonConnection(id, name, description, type, responseXml, integrationId, SessionContext);
        }
        [WebMethod]
        public void IntegrationActivateCommonConnection(string id, string integrationId, bool active)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // With no integrationId, the common connection itself is switched on or off. With one,
            // the integration tied to that common connection is activated or deactivated.
            if (string.IsNullOrEmpty(integrationId))
            {
                IntegrationController.updateCommonConnection(id, active, SessionContext);
            }
            else
            {
                IntegrationController.ActivateIntegrationByCommonId(id, integrationId, active, SessionContext);
            }
        }
        [WebMethod]
        public void IntegrationActivateCommonService(string serviceId, bool active)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            IntegrationController.ActivateCommonService(serviceId, active, SessionContext);
        }

        [WebMethod]
        public string IntegrationUpdateCommonService(string id, CommonServiceInfo serviceInfo, string oldServiceName)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // An empty password keeps the stored one, looked up by serviceInfo.RecId rather than
            // the id argument. If no stored service is found, the password stays empty.
            if (string.IsNullOrEmpty(serviceInfo.Password))
            {
                CommonServiceInfo currentInfo = IntegrationController.getCommonServiceInfoById(serviceInfo.RecId, SessionContext, true);
                if (currentInfo != null)
                {
                    serviceInfo.Password = currentInfo.Password;
                }
            }
            return IntegrationController.updateCommonService(id, serviceInfo, oldServiceName, SessionContext);
        }

        [WebMethod]
        public string IntegrationUpdateCommonServiceScript(string serviceId, string script)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return IntegrationController.updateCommonService(serviceId, script, SessionContext);

        }
        [WebMethod]
        public void IntegrationUpdateCommonRepository(CommonRepositoryInfo info)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            IntegrationController.updateCommonRepository(info, SessionContext);

        }


        [WebMethod]
        public string IntegrationCreateConnection(string connectionName, string connectionType, string serverName, string DBName, string login, string password,
            bool SSL, string settings)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // This create passes version 0 and an empty XSLT, like IntegrationUpdateConnection;
            // IntegrationCreateConnectionNew forwards the caller's values.
            return IntegrationController.createConnection(connectionName, connectionType, serverName, DBName, login, password, SSL, settings, 0, string.Empty, SessionContext);
        }
        [WebMethod]
        public string IntegrationCreateConnectionNew(string connectionName, string connectionType, string serverName, string DBName, string login, string password,
            bool SSL, string settings, int version, string xslt)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return IntegrationController.createConnection(connectionName, connectionType, serverName, DBName, login, password, SSL, settings, version, xslt, SessionContext);
        }
        [WebMethod]
        public string IntegrationCreateConnectionFromCommon(string commonId, string connectionName, string connectionType, int version, string xslt)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // Only commonId, the name, type, version and XSLT are supplied; no server, database or
            // credentials are taken from the caller.
            return IntegrationController.createConnectionFromCommon(commonId, connectionName, connectionType, version, xslt, SessionContext);

        }

        [WebMethod]
        public string IntegrationCreateCommonConnection(string name, string description, string type, string responseXml)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // Like the other create methods, the controller's string result is returned to the
            // client as is.
            return IntegrationController.createCommonConnection(name, description, type, responseXml, SessionContext);
        }

        [WebMethod]
        public string IntegrationCreateCommonService(string commonId, CommonServiceInfo serviceInfo)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return IntegrationController.createCommonService(commonId, serviceInfo, SessionContext);
        }

        [WebMethod]
        public string IntegrationCreateCommonRepository(CommonRepositoryInfo info)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return IntegrationController.createCommonRepository(info, SessionContext);
        }

        [WebMethod]
        public string IntegrationCreateMapping(string mappingDefinition, string integrationId, string integrationName)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return IntegrationController.createMapping(mappingDefinition, integrationId, SessionContext);
        }

        [WebMethod]
        public void IntegrationDeleteIntegration(string integrationId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            IntegrationController.deleteIntegration(integrationId, SessionContext);
        }

        [WebMethod]
        public string IntegrationCreateIntegration(string connectionId, string integrationSettings, string batchSize, string maxSize, string mappingDefinition, string integrationName)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // Version 0 is passed here; batchSize and maxSize arrive as strings and are forwarded
            // without parsing.
            return IntegrationController.createIntegration(connectionId, integrationSettings, batchSize, maxSize, mappingDefinition, integrationName, 0, SessionContext);
        }

        [WebMethod]
        public string IntegrationCreateIntegrationNew(string connectionId, string integrationSettings, string batchSize, string maxSize, string mappingDefinition, string integrationName, int version)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return IntegrationController.createIntegration(connectionId, integrationSettings, batchSize, maxSize, mappingDefinition, integrationName, version, SessionContext);
        }

        [WebMethod]
        public void IntegrationUpdateIntegration(string integrationId, string integrationSettings, string batchSize, string maxSize, string mappingDefinition, string integrationName, string connectionType)
        {
            SessionAssert(500);   
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // Version 0 is passed here; IntegrationUpdateIntegrationNew forwards the caller's
            // version.
            IntegrationController.updateIntegration(integrationId, integrationSettings, batchSize, maxSize, mappingDefinition, integrationName, connectionType, 0, SessionContext);
        }

        [WebMethod]
        public void IntegrationUpdateIntegrationNew(string integrationId, string integrationSettings, string batchSize, string maxSize, string mappingDefinition, string integrationName, string connectionType, int version)
        {
            SessionAssert(500);
            AdminRightsAssert();
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            IntegrationController.updateIntegration(integrationId, integrationSettings, batchSize, maxSize, mappingDefinition, integrationName, connectionType, version, SessionContext);
        }

        [WebMethod]
        public void IntegrationMapSchedules(string integrationId, List<string> schedulesIds)
        {
            SessionAssert(500);
            AdminRightsAssert();
            
            IntegrationHelper.MapSchedules(integrationId, schedulesIds, SessionContext);
        }

        [WebMethod]
        public void IntegrationScheduleNow(string integrationId)
        {
            // Runs with empty source and mapping names and runTest false; the Ex method performs
            // the session and rights checks.
            IntegrationScheduleNowEx(integrationId, string.Empty, string.Empty, false);
        }

        /// <summary>
        /// Calculating schedule
        /// </summary>
        [WebMethod]
        public void IntegrationScheduleNowEx(string integrationId, string sourceName, string mappingName, bool runTest)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // The integration id, sourceName, mappingName and runTest flag all pass straight to
            // ScheduleNow.
            IntegrationController.ScheduleNow(integrationId, SessionContext, sourceName, mappingName, runTest);
        }

        /// <summary>
        /// Get available schedules
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public List<DropdownItem> IntegrationGetSchedules()
        {
            SessionAssert(500);
            // The connection lives only for the GetSchedules call and is disposed as the using
            // block exits.
            using (var conn = new Connection(SessionContext))
            {
                return IntegrationController.GetSchedules(conn);
            }
        }

        /// <summary>
        /// Get Schedules
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public List<ScheduleGridInfo> IntegrationGetScheduleGrid(string scheduleIds)
        {
            SessionAssert(500);
            // scheduleIds is a comma-separated id list, the same shape that
            // IntegrationGetAllSchedulesGrid builds.
            return IntegrationController.GetScheduleGrid(SessionContext, scheduleIds);
        }

        /// <summary>
        /// Get all Schedules from the Schedules metaclass
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public List<ScheduleGridInfo> IntegrationGetAllSchedulesGrid()
        {
            SessionAssert(500);

            // This empty list is replaced by the GetSchedules result read inside the using block.
            var schedules = new List<DropdownItem>();
            using (var conn = new Connection(SessionContext))
            {
                schedules = IntegrationController.GetSchedules(conn);
            }

            // All schedule RecIds are joined with commas, so {S1, S2} becomes 'S1,S2'; with no
            // schedules the grid is asked for an empty string.
            return IntegrationController.GetScheduleGrid(SessionContext, string.Join(",", schedules.Select( item => item.RecId)));
        }

        /// <summary>
        /// Get mapped schedules for given integration
        /// </summary>
        /// <param name="integrationId">integration identifier</param>
        /// <returns>List of integration ids</returns>
        [WebMethod]
        public List<string> IntegrationGetMappedSchedules(string integrationId)
        {
            SessionAssert(500);
            // Like the other schedule reads, only a session is required here, with no admin-rights
            // check.
            return IntegrationHelper.GetMappedSchedules(integrationId, SessionContext);
        }

        [WebMethod]
        public void IntegrationPublishIntegration(string integrationId)
        {
            SessionAssert(500);
            // Publishing asserts only the session, not admin rights, and sets the transaction id
            // before publishing.
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            IntegrationController.PublishIntegration(integrationId, SessionContext);
        }
        [WebMethod]
        public void IntegrationPublishIntegrationFromCommon(string commonId, string integrationId)
        {
            SessionAssert(500);
            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // The common connection id and the integration id both go to the controller to pick
            // what is published.
            IntegrationController.PublishIntegrationByCommonId(commonId, integrationId, SessionContext);
        }

        [WebMethod]
        public void DeleteUploadFile(string connectionId)
        {
            SessionAssert(500);

            // Removes the uploaded file for connectionId; only the session is asserted.
            IntegrationController.DeleteUploadFile(connectionId, SessionContext);
        }

        [WebMethod]
        public int IsFileUploaded(string connectionId)
        {
            SessionAssert(500);

            // Returns -1 when a file is already uploaded for the connection, otherwise the upload
            // limit in megabytes. One integer tells the client both the state and the limit.
            int maxSize = -1;
            if (!IntegrationController.IsFileUploaded(connectionId, SessionContext))
                maxSize = GetMaxFileSize("upload");

            return maxSize;
        }

        [WebMethod]
        public int GetMaxFileSize(string protocol)
        {
            SessionAssert(500);

            // protocol is compared case-sensitively: only exactly 'upload' reads the httpRuntime
            // limit, and any other value reads DataImportMaxSize.
            if (protocol.Equals("upload"))
            {
                System.Web.Configuration.HttpRuntimeSection runtime = ConfigurationManager.GetSection("system.web/httpRuntime") as System.Web.Configuration.HttpRuntimeSection;
                // MaxRequestLength is in kilobytes, so dividing by 1024 gives megabytes, rounded
                // to two decimals and then truncated by the cast. For example, 4096 gives 4, and
                // 5000 gives 4.88, then 4. Without the section the result is 0.
                return (int) Math.Round((runtime != null ? runtime.MaxRequestLength / 1024.0 : 0.0), 2);
            }

            var value = ConfigurationManager.AppSettings["DataImportMaxSize"];
            // DataImportMaxSize comes from appSettings and defaults to 250 when missing or empty;
            // a non-numeric value makes int.Parse throw.
            return !string.IsNullOrEmpty(value) ? int.Parse(value) : 250;
        }

        [WebMethod]
        public int GetRemoteTimeout()
        {
            SessionAssert(500);

            // The web.config at the application root is opened as a mapped configuration file so
            // that the system.serviceModel client settings can be read.
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = Path.Combine(Server.MapPath("~"), "web.config") }, ConfigurationUserLevel.None);
            var group = config.GetSectionGroup("system.serviceModel") as System.ServiceModel.Configuration.ServiceModelSectionGroup;
            if (group != null)
                foreach (System.ServiceModel.Configuration.ChannelEndpointElement endpoint in group.Client.Endpoints)
                {
                    // Endpoints are scanned in order; for one whose address contains
                    // '/IntegrationService.svc', its BindingConfiguration names the binding to
                    // look for.
                    if (endpoint.Address.ToString().Contains("/IntegrationService.svc"))
                    {
                        // NetTcp bindings are searched before WSHttp ones. The first name match
                        // returns SendTimeout in whole seconds, for example 00:02:30 gives 150; if
                        // neither matches, the scan moves on to the next endpoint.
                        foreach (System.ServiceModel.Configuration.NetTcpBindingElement binding in group.Bindings.NetTcpBinding.Bindings)
                        {
                            if (binding.Name.Equals(endpoint.BindingConfiguration))
                                return (int) Math.Round(binding.SendTimeout.TotalSeconds, 2);
                        }
                        foreach (System.ServiceModel.Configuration.WSHttpBindingElement binding in group.Bindings.WSHttpBinding.Bindings)
                        {
                            if (binding.Name.Equals(endpoint.BindingConfiguration))
                                return (int) Math.Round(binding.SendTimeout.TotalSeconds, 2);
                        }
                    }
                }

            // The fallback is 60 seconds when there is no serviceModel group, no matching
            // endpoint, or no binding with that name.
            return 60;
        }

        [WebMethod]
        public bool ValidateRemoteServer(string remoteHost)
        {
            SessionAssert(500);
            // The session's application id is passed with remoteHost, and the controller's answer
            // is returned as is.
            return IntegrationController.ValidateRemoteServer(SessionContext.ApplicationID(), remoteHost);
        }

        #endregion
    }
}
