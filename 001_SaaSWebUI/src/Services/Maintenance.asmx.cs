/*
 * Provides admin-only web methods that run one-off maintenance on an application's metadata. They
 * unhide a field, widen audit and LoginID-related fields, add client and org-unit fields,
 * relationships and default rules to business objects, set ownership and pure-validation flags,
 * re-key stored translation property names, and turn a default currency sign into a code. The
 * schema-changing methods share one path: assert rights, load a writable TableMetaData for every
 * brief entry, change it in memory, queue it, run DBMaintain.FullSyncMetaData once, copy its
 * warnings and errors into an XML "Results" tree, then drop the metadata cache entry and send a
 * reset rule to other machines. The translation methods write their progress straight to the HTTP
 * response instead of returning a document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Xml.Linq;
using DataLayer;
using DataLayer.DbMaintenance;
using DataLayer.Expressions;
using DataLayer.Security;
using HEAT.Cache;
using JsonReadWrite;
using MetaDataDefinition;
using MetaDataDefinition.Compiler.Validations;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Management;
using SaaS.WebUI.Staging;
using FieldMetaData=MetaDataDefinition.Revisions.R1.FieldMetaData;
using GridMetaData=MetaDataDefinition.Revisions.R1.GridMetaData;
using GridColumnAlignment=MetaDataDefinition.Revisions.R1.GridColumnAlignment;
using GridColumnMetaData=MetaDataDefinition.Revisions.R1.GridColumnMetaData;
using LayoutMetaData=MetaDataDefinition.Revisions.R1.LayoutMetaData;
using LinkMetaData=MetaDataDefinition.Revisions.R1.LinkMetaData;
using ObjectToolbarItemMetaData=MetaDataDefinition.Revisions.R1.ObjectToolbarItemMetaData;
using ObjectType=MetaDataDefinition.Revisions.R1.ObjectType;
using QuickActionMetaData = MetaDataDefinition.Revisions.R1.QuickActionMetaData;
using ReadOnly=MetaDataDefinition.Revisions.R1.ReadOnly;
using RelationshipImplementation=MetaDataDefinition.Revisions.R1.RelationshipImplementation;
using RoleWindowOptions=MetaDataDefinition.Revisions.R1.RoleWindowOptions;
using RuleMetaData=MetaDataDefinition.Revisions.R1.RuleMetaData;
using TableMetaData=MetaDataDefinition.Revisions.R1.TableMetaData;
using ValidationListDefinition=MetaDataDefinition.Revisions.R1.ValidationListDefinition;
using ValidationListSource=MetaDataDefinition.Revisions.R1.ValidationListSource;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Implements web service for Maintenance operations
    /// </summary>
    [WebService(Namespace="SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public partial class Maintenance : AppWebService
    {
        /// <summary>
        /// Name of the validation list. EnableMspSupport creates the list under this name and then
        /// looks up its RecId by the same name, so the two uses must stay identical.
        /// </summary>
        private const string BradalinClientValidationListName = "BRADALIN_Clients";
        private const string BradalinClientFieldName = "BRADALIN_Client";
        /// <summary>
        /// Relationship key added to each business object. The text before the first '.' is also
        /// used as the table ref of the client table: "BRADALIN_Client#.Owner".Split('.')[0] gives
        /// "BRADALIN_Client#", which becomes the validation list's TableRef.
        /// </summary>
        private const string BradalinClientRelationshipName = "BRADALIN_Client#.Owner";
        /// <summary>
        /// Format for the relationship's designer name; AddRelationship fills {0} with the table
        /// name taken from the owning table ref, so "Incident#" yields
        /// "IncidentAssociatedBRADALIN_Client".
        /// </summary>
        private const string BradalinClientRelationshipDesignerName = "{0}AssociatedBRADALIN_Client";
        /// <summary>
        /// Base name of the link field. AddLinkField derives two more fields from it,
        /// "BRADALIN_OrgUnit_RecID" and "BRADALIN_OrgUnit_Category", and the rule upgrade and
        /// Profile annotations refer to the "_RecID" one.
        /// </summary>
        private const string OrgUnitFieldName = "BRADALIN_OrgUnit";
        /// <summary>
        /// Splitting on '.' gives "OrganizationalUnit#", which AddLinkField uses as the
        /// LinkTableRef of the org-unit link field.
        /// </summary>
        private const string OrgUnitRelationshipName = "OrganizationalUnit#.Owner";
        private const string OrgUnitRelationshipDesignerName = "{0}AssociatedOrgUnit";
        /// <summary>
        /// Definitions changed in memory during a run are queued here and handed to
        /// FullSyncMetaData as UpdatedBusinessObjectDefinitions. EnableMspSupport also walks this
        /// list afterwards to update rule definitions. Entries are only ever added, for as long as
        /// this instance lives.
        /// </summary>
        private readonly List<TableMetaData> _updatedTables = new List<TableMetaData>();
        /// <summary>
        /// Table refs passed over because they are views, have no table in the database, or are
        /// system objects. IncreaseBOAuditFieldSize and EnableMspSupport fill it.
        /// </summary>
        private readonly HashSet<string> _skippedTables = new HashSet<string>();
        /// <summary>
        /// Table refs treated as views. They are skipped like missing tables even when a database
        /// object with that name exists, so they are never queued for schema synchronization.
        /// </summary>
        private readonly HashSet<string> _viewBasedObjects = new HashSet<string>(){
            "BRADALIN_SURVEYRESULTS#",
            "SurveyMetricView#",
            "BRADALIN_SurveyOwnerView#",
            "BRADALIN_SurveyOwnerTeamView#",
            "BRADALIN_SurveyServiceView#",
            "SLMMetricsView#",
            "SLAComplianceView#",
            "SLATargetComplianceView#",
            "ServiceComplianceTrendView#"
        };
        public Maintenance() { }

        /// <summary>
        /// Passes the ASP.NET Core HttpContext to the AppWebService base, which supplies
        /// SessionContext and the assert helpers used by each method.
        /// </summary>
        public Maintenance(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        { }


        /// <summary>
        /// Make the BRADALIN_Client field visible in the UI for all business objects
        /// </summary>
        [WebMethod(Description = "Unhide BRADALIN_Client Field", EnableSession = false)]
        public XmlDocument UnhideBradalinClientField()
        {
            // Both checks run before the try, so a caller without authentication or admin rights
            // gets an exception rather than a Results document.
            AuthAssert(500);
            AdminRightsAssert();

            // The document starts out reporting success. The catch below removes this message, so
            // a caller sees either the success text or the exception, never both.
            XElement root = new XElement("Results");
            XElement message = new XElement("Message", "Upgrade succeeded");
            root.AddFirst(message);
            try {
                using (var connection = new Connection(SessionContext))
                {
                    // Each brief entry is reloaded as a writable definition so it can be changed
                    // and saved. Select is lazy, so each definition is fetched only when the loop
                    // reaches it.
                    foreach (TableMetaData tableDefinition in Meta.Readonly.GetAllBrief(SessionContext, connection).Select(t => Meta.Writable.Get<TableMetaData>(t.TableRef, SessionContext, connection)))
                    {
                        FieldMetaData clientField;
                        // A table is updated only when it has the client field and that field is
                        // currently hidden. Tables without the field, and those already visible,
                        // are left alone and cause no write.
                        if (tableDefinition.Fields.TryGetValue(BradalinClientFieldName, out clientField) && clientField.HideFromUI)
                        {
                            clientField.HideFromUI = false;
                            // Each table is saved right away instead of being queued. Only the
                            // HideFromUI flag changes, so no schema synchronization follows, and
                            // tables saved before a later failure stay saved.
                            Meta.Writable.Update(tableDefinition, SessionContext, connection);
                        }
                    }

                    // Let the other machines know
                    HeatCacheController.Cache.ResetCache(new[] { ManagementUtils.CreateSecondarySessionResetRule(new HeatCacheResetRule(SessionContext.ApplicationID()), SessionContext.SessionId()) });
                }
            } catch (Exception ex)
            {
                // On failure the success message is dropped and the exception is put first in the
                // results.
                message.Remove();
                root.AddFirst("Exception", ex);
            }

            // Wraps the XElement tree in an XDocument and converts it to the XmlDocument type that
            // the web method returns.
            return new XDocument(new object[] { root }).GetXmlDocument();
        }

        /// <summary>
        /// Read the bodies of all attachments outside the service request template category
        /// </summary>
        [WebMethod]
        public void RelocateAttachments()
        {
            // This method checks only for a session, not AuthAssert(500), before requiring admin
            // rights.
            SessionAssert();
            AdminRightsAssert();
            using (var connection = new Connection(SessionContext))
            {
                // Attachments whose parent category is in this list are the only ones excluded.
                string[] categories = new[] { "ServiceReqTemplate" };
                // A NOT IN test never matches a NULL category, so the IsNull branch is needed to
                // include attachments that have no parent category.
                List<AttachmentEntity> attachments = AttachmentsController.GetAttachments(connection,
                    r => SQLFunctions.NotIn(r.tf["ParentLink_Category"], categories) || r.tf["ParentLink_Category"].IsNull());
                // The attachments configuration is read once for the application and reused for
                // every attachment in the loop.
                AttachmentsConfiguration configuration = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(SessionContext.ApplicationID());
                foreach (AttachmentEntity attachment in attachments)
                {
                    // Each selected attachment's body is read through the controller with the
                    // shared configuration and connection. Nothing is collected or returned to the
                    // caller.
                    AttachmentsController.ReadAttachmentBody(attachment, configuration, connection);
                }
            }
        }

        /// <summary>
        /// Increase the length of the CreatedBy and LastModBy fields for all business objects to
        /// match the length of LoginID in Profile.Employee
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Increase the length of the CreatedBy and LastModBy fields for all business objects to match the length of LoginID in Profile.Employee", EnableSession = false)]
        public XmlDocument IncreaseBOAuditFieldSize()
        {
            // As in the other upgrade methods, the rights checks sit outside the try and throw
            // instead of being reported.
            AuthAssert(500);
            AdminRightsAssert();

            XElement root = new XElement("Results");
            XElement message = new XElement("Message", "Upgrade succeeded");
            root.AddFirst(message);
            try {
                using (var connection = new Connection(SessionContext))
                {
                    // Find length of the LoginID field in the Profile Employee definition
                    string tableRef = IdentityStore.GetCurrentUserTableRefByLoginId(SessionContext.LoginID(), connection);
                    // The query is lazy. Every writable definition is loaded inside the foreach
                    // below, after requiredLength has been read.
                    IEnumerable<TableMetaData> tables = Meta.Readonly.GetAllBrief(SessionContext, connection).Select(t => Meta.Writable.Get<TableMetaData>(t.TableRef, SessionContext, connection));
                    // Target length comes from the LoginID field of the current user's table. For
                    // example, if LoginID is 100 long, a CreatedBy of 50 becomes 100, while one of
                    // 255 keeps 255.
                    int requiredLength = Meta.Readonly.Get<ReadOnly.ITableMetaData>(tableRef, SessionContext, connection).Fields["LoginID"].Length;
                    foreach (TableMetaData tableDefinition in tables)
                    {
                        // The report element is added before any work, so skipped and failed
                        // tables appear in the results too.
                        XElement updateDefinition = new XElement("UpdateDefinition", new XAttribute("tableRef", tableDefinition.TableRef));
                        root.Add(updateDefinition);
                        // Each table has its own try, so one failing definition is reported and
                        // the loop moves on to the next table. The overall message is overwritten
                        // with the last failing table ref.
                        try {
                            // Update anything other than a view or system business object
                            if (_viewBasedObjects.Contains(tableDefinition.TableRef) ||
                                !DataLayer.SchemaQuery.TableExists(connection, tableDefinition.TableName))
                            {
                                // Views and refs with no matching table get a warning and are not
                                // queued, so the sync never tries to alter them.
                                updateDefinition.Add(new XElement("Warning", string.Format("The update was skipped for {0} object because corresponding table {1} doesn't exist in the DB.\n", tableDefinition.TableRef, tableDefinition.TableName)));
                                _skippedTables.Add(tableDefinition.TableRef);
                            }
                            else if (tableDefinition.System)
                            {
                                // System business objects are skipped here as well.
                                // EnableMspSupport does not apply this check.
                                updateDefinition.Add(new XElement("Warning", string.Format("The update was skipped for {0} object because corresponding table {1} is a system business object.\n", tableDefinition.TableRef, tableDefinition.TableName)));
                                _skippedTables.Add(tableDefinition.TableRef);
                            }
                            else
                            {
                                // Tables without a CreatedBy field are left unchanged; the same
                                // holds for LastModBy below.
                                if (tableDefinition.Fields.ContainsKey("CreatedBy"))
                                {
                                    // Length only grows. A field already at or above the LoginID
                                    // length keeps its value.
                                    if (tableDefinition.Fields["CreatedBy"].Length < requiredLength)
                                    {
                                        tableDefinition.Fields["CreatedBy"].Length = requiredLength;
                                    }
                                    // The type is set to WString on every pass, even when the
                                    // length was already large enough.
                                    tableDefinition.Fields["CreatedBy"].DataType = DBDataType.WString;
                                }
                                if (tableDefinition.Fields.ContainsKey("LastModBy")) {
                                    if (tableDefinition.Fields["LastModBy"].Length < requiredLength)
                                    {
                                        tableDefinition.Fields["LastModBy"].Length = requiredLength;
                                    }
                                    tableDefinition.Fields["LastModBy"].DataType = DBDataType.WString;
                                }
                                // Every table that was not skipped is queued, even when neither
                                // audit field existed or changed.
                                _updatedTables.Add(tableDefinition);
                            }
                        } catch (Exception ex) {
                            updateDefinition.Add(new XElement("Exception", ex));
                            message.Value = String.Format("Exception occurred updating definition {0}", tableDefinition.TableRef);
                        }
                    }

                    // One sync covers all queued definitions. With both Throw flags off, problems
                    // come back in syncResult instead of as exceptions. The empty Deleted and New
                    // lists limit the run to updates.
                    DBMaintain.SyncResult syncResult = DBMaintain.FullSyncMetaData(new DBMaintain.SyncMetaDataParam
                    {
                        ThrowExceptionOnAnyError = false,
                        ThrowExceptionOnAnyWarning = false,
                        UpdateMetadata = true,
                        UpdateAuditMetadata = true,
                        SessionContext = SessionContext,
                        DeletedBusinessObjectDefinitions = Enumerable.Empty<TableMetaData>().ToList(),
                        NewBusinessObjectDefinitions = Enumerable.Empty<TableMetaData>().ToList(),
                        UpdatedBusinessObjectDefinitions = _updatedTables,
                        Connection = connection,
                    });

                    // Sync warnings and errors are copied into their own element so the caller
                    // sees them even when the run fails.
                    XElement schemaDef = new XElement("SchemaSynchronization");
                    root.Add(schemaDef);
                    foreach (string warning in syncResult.Warnings)
                    {
                        schemaDef.Add(new XElement("Warning", warning));
                    }
                    foreach (string error in syncResult.Errors)
                    {
                        schemaDef.Add(new XElement("Error", error));
                    }
                    // A failed sync is turned into an exception. The outer catch then swaps the
                    // success message for it, and the cache steps below are not reached.
                    if (!syncResult.Ok)
                    {
                        throw new Exception("Schema synchronization failed");
                    }

                    // Drops this application's cached metadata definitions locally so later reads
                    // load the updated ones. The reset rule then tells other machines to do the
                    // same.
                    string cacheKey = new HeatCacheKey(HeatCacheItemType.MetaDataDefinition, SessionContext.ApplicationID()).ToString();
                    HeatCacheController.Cache.Delete(cacheKey);
                    // Let the other machines know
                    HeatCacheController.Cache.ResetCache(new[] { ManagementUtils.CreateSecondarySessionResetRule(new HeatCacheResetRule(SessionContext.ApplicationID()), SessionContext.SessionId()) });
                }
            } catch (Exception ex)
            {
                message.Remove();
                root.AddFirst("Exception", ex);
            }
            
            return new XDocument(new object[] { root }).GetXmlDocument();
        }

        /// <summary>
        /// Add metadata and data required for MSP support
        /// </summary>
        /// <returns>Returns an XML document containing messages to describe the outcome</returns>
        [WebMethod(Description = "Add metadata and data required for MSP support", EnableSession = false)]
        public XmlDocument EnableMspSupport()
        {
            // Same rights checks as the other upgrade methods, outside the try.
            AuthAssert(500);
            AdminRightsAssert();

            XElement root = new XElement("Results");
            XElement message = new XElement("Message", "Upgrade succeeded");
            root.AddFirst(message);
            try {
                // The whole upgrade runs only when MspUpgrade reports false. Otherwise nothing
                // changes and the untouched success message is returned.
                if (!Authorization.MspUpgrade(SessionContext))
                {
                    // All steps share one connection. The definitions loaded in the loop are only
                    // modified in memory until the sync below.
                    using (Connection connection = new Connection(SessionContext))
                    {
                        // The validation list is created first because its RecId is looked up next
                        // and used as the validator for every client field added in the loop.
                        root.Add(AddBradalinClientValidationList(connection));

                        // Looked up by name, so an existing list is found as well as a newly
                        // inserted one.
                        string bradalinClientValidationListRecId = MetadataUtils.FindValidationListRecIdByName(BradalinClientValidationListName, SessionContext);

                        // Same lazy load as in IncreaseBOAuditFieldSize: each writable definition
                        // is fetched as the loop reaches it.
                        foreach (TableMetaData tableDefinition in Meta.Readonly.GetAllBrief(SessionContext, connection).Select(t => Meta.Writable.Get<TableMetaData>(t.TableRef, SessionContext, connection)))
                        {
                            // One report element per table. The helpers' own result elements are
                            // nested inside it.
                            XElement updateDefinition = new XElement("UpdateDefinition", new XAttribute("tableRef", tableDefinition.TableRef));
                            root.Add(updateDefinition);
                            try {
                                // Only views and missing tables are skipped. System objects get
                                // the fields too, but the relationship step below leaves them out.
                                if (_viewBasedObjects.Contains(tableDefinition.TableRef) ||
                                    !DataLayer.SchemaQuery.TableExists(connection, tableDefinition.TableName))
                                {
                                    updateDefinition.Add(new XElement("Warning", string.Format("The update was skipped for {0} object because corresponding table {1} doesn't exist in the DB.\n", tableDefinition.TableRef, tableDefinition.TableName)));
                                    _skippedTables.Add(tableDefinition.TableRef);
                                }
                                else
                                {
                                    // Add BRADALIN_Client to all tables and set validation list
                                    // Add BRADALIN_OrgUnit to all tables
                                    // Add relationship to OrganizationalUnit and BRADALIN_Client on all Business objects
                                    updateDefinition.Add(AddValidatedField(tableDefinition, BradalinClientFieldName, bradalinClientValidationListRecId, SessionContext));
                                    // The helpers catch their own exceptions and return them as
                                    // XML, so a helper failure is reported inside updateDefinition
                                    // and does not stop the table from being queued. If a field
                                    // already exists, the helper adds only a warning.
                                    updateDefinition.Add(AddLinkField(tableDefinition, OrgUnitFieldName, OrgUnitRelationshipName, SessionContext));

                                    // System Business Objects don't support relationships
                                    if (tableDefinition.ObjectType == ObjectType.Business)
                                    {
                                        // Relationships are added only to Business objects. The
                                        // org-unit foreign key is the "_RecID" field from
                                        // AddLinkField, and the client foreign key is the "_Valid"
                                        // field from AddValidatedField.
                                        updateDefinition.Add(AddRelationship(tableDefinition, OrgUnitFieldName, "RecID", OrgUnitRelationshipName, OrgUnitRelationshipDesignerName));
                                        updateDefinition.Add(AddRelationship(tableDefinition, BradalinClientFieldName, "Valid", BradalinClientRelationshipName, BradalinClientRelationshipDesignerName));
                                    }
                                    // Mark the owner client and owner org unit fields on Profile objects
                                    if (tableDefinition.TableRef.StartsWith("Profile#"))
                                    {
                                        // The indexers expect "BRADALIN_Client_Valid" and
                                        // "BRADALIN_OrgUnit_RecID" to exist. A missing key throws
                                        // into the per-table catch, before the Add at the end, so
                                        // that table is not queued. Each assignment replaces the
                                        // whole Annotations dictionary instead of merging with it.
                                        tableDefinition.Fields["BRADALIN_Client_Valid"].Annotations = new Dictionary<string, object>()
                                        {
                                            {FieldAnnotationKind.OwnerClient.ToString(), true}
                                        };
                                        tableDefinition.Fields["BRADALIN_OrgUnit_RecID"].Annotations = new Dictionary<string, object>()
                                        {
                                            {FieldAnnotationKind.OwnerOrgUnit.ToString(), true}
                                        };
                                    }

                                    // Queued definitions feed both the schema sync and the rule
                                    // update loop that follows it.
                                    _updatedTables.Add(tableDefinition);
                                }
                            } catch (Exception ex) {
                                updateDefinition.Add(new XElement("Exception", ex));
                                message.Value = String.Format("Exception occurred updating definition {0}", tableDefinition.TableRef);
                            }
                        }

                        // Same sync setup as IncreaseBOAuditFieldSize: errors and warnings are
                        // collected rather than thrown, and only updates are applied.
                        DBMaintain.SyncResult syncResult = DBMaintain.FullSyncMetaData(new DBMaintain.SyncMetaDataParam
                        {
                            ThrowExceptionOnAnyError = false,
                            ThrowExceptionOnAnyWarning = false,
                            UpdateMetadata = true,
                            UpdateAuditMetadata = true,
                            SessionContext = SessionContext,
                            DeletedBusinessObjectDefinitions = Enumerable.Empty<TableMetaData>().ToList(),
                            NewBusinessObjectDefinitions = Enumerable.Empty<TableMetaData>().ToList(),
                            UpdatedBusinessObjectDefinitions = _updatedTables,
                            Connection = connection
                        });

                        XElement schemaDef = new XElement("SchemaSynchronization");
                        root.Add(schemaDef);
                        foreach (string warning in syncResult.Warnings)
                        {
                            schemaDef.Add(new XElement("Warning", warning));
                        }
                        foreach (string error in syncResult.Errors)
                        {
                            schemaDef.Add(new XElement("Error", error));
                        }
                        // A failed sync aborts before the rules, the marker row and the cache
                        // reset, so a failed upgrade leaves no marker row behind.
                        if (!syncResult.Ok)
                        {
                            throw new Exception("Schema synchronization failed");
                        }

                        // Update rules on objects to include new fields
                        foreach (TableMetaData tableDefinition in _updatedTables)
                        {
                            // Rule definitions are read after the sync, by the same ref as the
                            // table. A null result means the object has no rule definition, and it
                            // is skipped.
                            RuleMetaData ruleDefinition = Meta.Writable.Get<RuleMetaData>(tableDefinition.TableRef, SessionContext);
                            if (ruleDefinition != null)
                            {
                                // Adds default-value rules so new records take their client and
                                // org unit from the current user's fields marked OwnerClient and
                                // OwnerOrgUnit. Fields that already have a default rule are left
                                // alone.
                                UpgradeRuleDefinition(ruleDefinition, BradalinClientFieldName + "_Valid", "OwnerClient");
                                UpgradeRuleDefinition(ruleDefinition, OrgUnitFieldName + "_RecID", "OwnerOrgUnit");

                                // Unlike the table definitions, rule definitions are saved one by
                                // one right away.
                                Meta.Writable.Update(ruleDefinition, SessionContext, connection);
                            }
                        }

                        // Inserts a settings row recording the upgrade. Its Definition column
                        // holds the JSON form of MspUpgrade with Upgraded set to true, and its
                        // RecId is a freshly generated id.
                        Insert cmd = new Insert("Bradalin_def_settings");
                        cmd.Connection = connection;
                        cmd.SetValue("RecId", ODB.NewGuid(SessionContext.ApplicationID()));
                        cmd.SetValue("DefinitionType", "MspUpgrade");
                        cmd.SetValue("DefinitionName", "MspUpgrade");
                        cmd.SetValue("ItemName", "none");
                        cmd.SetValue("Type", "MspUpgrade");
                        cmd.SetValue("Definition", JsonObject.ObjectToJson(new DataLayer.Security.MspUpgrade {Upgraded = true}));
                        cmd.Execute();

                        // Same local cache delete and cross-machine reset as the other schema
                        // upgrades, done only after every earlier step succeeded.
                        string cacheKey = new HeatCacheKey(HeatCacheItemType.MetaDataDefinition, SessionContext.ApplicationID()).ToString();
                        HeatCacheController.Cache.Delete(cacheKey);
                        // Let the other machines know
                        HeatCacheController.Cache.ResetCache(new[] { ManagementUtils.CreateSecondarySessionResetRule(new HeatCacheResetRule(SessionContext.ApplicationID()), SessionContext.SessionId()) });
                    }
                }
            } catch (Exception ex)
            {
                message.Remove();
                root.AddFirst("Exception", ex);
            }
            
            return new XDocument(new object[] { root }).GetXmlDocument();
        }

        /// <summary>
        /// Creates the client validation list when it is missing. The returned element carries a
        /// warning, an exception or "Success" as content. Exceptions are caught here, so the caller
        /// never sees this method throw.
        /// </summary>
        private XElement AddBradalinClientValidationList(IConnection connection)
        {
            XElement validationResult = new XElement("AddBradalinClientValidationList");

            ValidationListDefinition existingDefinition;
            try {
                existingDefinition = Meta.Writable.Get<ValidationListDefinition>(BradalinClientValidationListName, SessionContext, connection);

                // An existing list is neither replaced nor updated, which keeps repeat runs from
                // overwriting a list that is already there.
                if (existingDefinition != null)
                {
                    validationResult.Add("Warning", String.Format("Validation list definition '{0}' already exists and will not be added or updated.\n", BradalinClientValidationListName));
                    return validationResult;
                }

                // The list reads from the client table and uses its ClientName column for the
                // stored value, the displayed value and the sort field, in ascending order.
                ValidationListDefinition newDefinition = new ValidationListDefinition
                {
                    DisplayName = BradalinClientValidationListName,
                    Name = BradalinClientValidationListName,
                    TableRef = BradalinClientRelationshipName.Split('.')[0],
                    Description = null,
                    Query = null,
                    Sort = "asc",
                    Source = ValidationListSource.NamedValidationListForTable,
                    Translated = false,
                    IsBradalinOwned = true,
                    StoreValue = new GridColumnMetaData
                    {
                        FieldRef = "ClientName",
                        Header = "",
                        NotSortable = false,
                        WordWrap = false,
                        HiddenExpression = null,
                        AllowTips = false,
                        Alignment = GridColumnAlignment.Left,
                        Name = null,
                        Width = 0,
                        FollowGridResize = 0,
                        Id = null,
                        NotGroupedBy = false,
                        StyleExpression = null,
                        ColumnRenderer = null,
                        FormattingExpr = null
                    },
                    DisplayValue = new GridColumnMetaData
                    {
                        FieldRef = "ClientName",
                        Header = "",
                        NotSortable = false,
                        WordWrap = false,
                        HiddenExpression = null,
                        AllowTips = false,
                        Alignment = GridColumnAlignment.Left,
                        Name = null,
                        Width = 0,
                        FollowGridResize = 0,
                        Id = null,
                        NotGroupedBy = false,
                        StyleExpression = null,
                        ColumnRenderer = null,
                        FormattingExpr = null
                    },
                    SortField = new GridColumnMetaData
                    {
                        FieldRef = "ClientName",
                        Header = "",
                        NotSortable = false,
                        WordWrap = false,
                        HiddenExpression = null,
                        AllowTips = false,
                        Alignment = GridColumnAlignment.Left,
                        Name = null,
                        Width = 0,
                        FollowGridResize = 0,
                        Id = null,
                        NotGroupedBy = false,
                        StyleExpression = null,
                        ColumnRenderer = null,
                        FormattingExpr = null
                    },
                };

                // Inserted on the caller's connection, so the RecId lookup that follows in
                // EnableMspSupport can find it.
                Meta.Writable.Insert(newDefinition, SessionContext, connection);
            } catch (Exception ex)
            {
                validationResult.Add("Exception", ex);
                return validationResult;
            }

            validationResult.Add("Success");
            return validationResult;
        }

        /// <summary>
        /// Adds a visible 64-character string field, a hidden "_Valid" field sized to a generated
        /// id, and a ValidatedFields entry tying the two to validatorRef. For "BRADALIN_Client"
        /// this adds "BRADALIN_Client" and "BRADALIN_Client_Valid". The change is in memory only
        /// and is persisted by the caller's sync.
        /// </summary>
        private static XElement AddValidatedField(TableMetaData tableDefinition, string fieldName, string validatorRef, ISessionContext sessionContext)
        {
            XElement addResult = new XElement("AddValidatedField", new XAttribute("tableDefinition", tableDefinition.TableRef), new XAttribute("fieldName", fieldName), new XAttribute("validatorRef", validatorRef));
            try {
                Dictionary<string, FieldMetaData> fields = tableDefinition.Fields;
                // Only the base field is checked. When it exists, nothing is added, even if the
                // "_Valid" field or the validated-field entry is absent.
                if (fields.ContainsKey(fieldName))
                {
                    addResult.Add(
                        "Warning",
                        String.Format("Object {0} already has {1} field\n", tableDefinition.TableRef, fieldName));
                    return addResult;
                }

                // Add field for actual ID
                var idField = new FieldMetaData
                {
                    FieldName = fieldName,
                    DesignerName = null,
                    DisplayName = fieldName,
                    Description = "",
                    DataType = DBDataType.String,
                    Length = 64,
                    Scale = 0,
                    Unique = false,
                    Nullable = true,
                    HideFromUI = false,
                    CommonlySearched = false,
                    Stored = true,
                    System = false,
                    IsInternal = true,
                    IsLocalizable = false,
                    Link = null,
                    Format = null,
                    Annotations = null,
                    IsBradalinOwned = true,
                };
                // Dictionary.Add throws on a duplicate key. If "_Valid" or the validated-field
                // entry already exists without the base field, the exception lands in the catch
                // after the earlier additions have already been made to the definition.
                fields.Add(idField.FieldName, idField);

                // Add field for indicator that the ID is valid
                var validIdField = new FieldMetaData
                {
                    FieldName = fieldName + "_Valid",
                    DesignerName = null,
                    DisplayName = fieldName + "_Valid",
                    Description = "",
                    DataType = DBDataType.String,
                    Length = ODB.NewGuid(sessionContext.ApplicationID()).Length,
                    Scale = 0,
                    Unique = false,
                    Nullable = true,
                    HideFromUI = true,
                    CommonlySearched = false,
                    Stored = true,
                    System = false,
                    IsInternal = false,
                    IsLocalizable = false,
                    Link = null,
                    Format = null,
                    Annotations = null,
                    IsBradalinOwned = true,
                };
                // The hidden field's length is the length of a freshly generated id, so it fits
                // the id values stored in it. The generated id itself is used only for its length.
                fields.Add(validIdField.FieldName, validIdField);

                // Add validated field description
                var validatedField = new ValidatedFieldMetaData
                {
                    ValidatorRef = validatorRef,
                    ValidatedIdFieldRef = fieldName + "_Valid",
                    Condition = null
                };
                // Links the visible field to the validation list through validatorRef. The
                // "_Valid" field named here is what the relationship and default rule later refer
                // to.
                tableDefinition.ValidatedFields.Add(fieldName, validatedField);

            } catch (Exception ex)
            {
                // Failures are reported in the returned element rather than thrown.
                addResult.Add("Exception", ex);
                return addResult;
            }

            addResult.Add("Success");
            return addResult;
        }

        /// <summary>
        /// Adds a non-stored display field whose Link points at the table named before the '.' in
        /// relationshipName, plus hidden stored "_RecID" and "_Category" fields that hold the link.
        /// For "BRADALIN_OrgUnit" with "OrganizationalUnit#.Owner" this gives BRADALIN_OrgUnit,
        /// BRADALIN_OrgUnit_RecID and BRADALIN_OrgUnit_Category, linked to "OrganizationalUnit#".
        /// </summary>
        private static XElement AddLinkField(TableMetaData tableDefinition, string fieldName, string relationshipName, ISessionContext sessionContext)
        {
            XElement addResult = new XElement("AddLinkField", new XAttribute("tableDefinition", tableDefinition.TableRef), new XAttribute("fieldName", fieldName), new XAttribute("relationshipName", relationshipName));
            Dictionary<string, FieldMetaData> fields = tableDefinition.Fields;
            try {
                // As in AddValidatedField, only the display field is checked before anything is
                // added.
                if (fields.ContainsKey(fieldName))
                {
                    addResult.Add(
                        "Warning",
                        String.Format("Object {0} already has {1} field\n", tableDefinition.TableRef, fieldName));
                    return addResult;
                }

                // Only the first segment is used. A name without '.' yields the whole string as
                // the link table ref.
                string[] parts = relationshipName.Split('.');
                string linkTableRef = parts[0];

                // Add simple string field
                var ownerField = new FieldMetaData
                                 {
                                     FieldName = fieldName,
                                     DesignerName = null,
                                     DisplayName = fieldName,
                                     Description = "",
                                     DataType = DBDataType.String,
                                     Length = 30,
                                     Scale = 0,
                                     Unique = false,
                                     Nullable = true,
                                     HideFromUI = false,
                                     CommonlySearched = false,
                                     Stored = false,
                                     System = false,
                                     IsInternal = true,
                                     IsLocalizable = false,
                                     Link = new LinkMetaData
                                            {
                                                LinkIdFieldRef = fieldName + "_RecID",
                                                LinkCategoryFieldRef = fieldName + "_Category",
                                                LinkTableRef = linkTableRef
                                            },
                                     Format = null,
                                     Annotations = null,
                                     IsBradalinOwned = true,
                                 };
                // The display field goes in first because the next two fields read their names
                // back through fields[fieldName].Link; adding it later would make those lookups
                // throw.
                fields.Add(ownerField.FieldName, ownerField);

                // Add RecId hidden field
                var ownerRecIdField = new FieldMetaData
                                      {
                                          FieldName = fields[fieldName].Link.LinkIdFieldRef,
                                          DesignerName = null,
                                          DisplayName = fields[fieldName].Link.LinkIdFieldRef,
                                          Description = "",
                                          DataType = DBDataType.String,
                                          Length = ODB.NewGuid(sessionContext.ApplicationID()).Length,
                                          Scale = 0,
                                          Unique = false,
                                          Nullable = true,
                                          HideFromUI = true,
                                          CommonlySearched = false,
                                          Stored = true,
                                          System = false,
                                          IsInternal = false,
                                          IsLocalizable = false,
                                          Link = null,
                                          Format = null,
                                          Annotations = null,
                                          IsBradalinOwned = true,
                                      };
                // The RecID field is sized to a generated id's length. It is the foreign key
                // column that EnableMspSupport's org-unit relationship uses.
                fields.Add(ownerRecIdField.FieldName, ownerRecIdField);

                // Add Category hidden field
                var ownerCategoryField = new FieldMetaData
                                         {
                                             FieldName = fields[fieldName].Link.LinkCategoryFieldRef,
                                             DesignerName = null,
                                             DisplayName = fields[fieldName].Link.LinkCategoryFieldRef,
                                             Description = "",
                                             DataType = DBDataType.String,
                                             Length = 30,
                                             Scale = 0,
                                             Unique = false,
                                             Nullable = true,
                                             HideFromUI = true,
                                             CommonlySearched = false,
                                             Stored = true,
                                             System = false,
                                             IsInternal = false,
                                             IsLocalizable = false,
                                             Link = null,
                                             Format = null,
                                             Annotations = null,
                                             IsBradalinOwned = true,
                                         };
                // The category field is 30 long, the same length as the display field.
                fields.Add(ownerCategoryField.FieldName, ownerCategoryField);
            } catch (Exception ex)
            {
                addResult.Add("Exception", ex);
                return addResult;
            }
            addResult.Add("Success");
            return addResult;
        }

        /// <summary>
        /// Adds a many-to-one foreign-key relationship keyed by relationshipName. The FK field is
        /// fieldName + "_" + foreignKeyFieldSuffix, for example "BRADALIN_Client_Valid". Only the
        /// relationship key is checked for an existing entry.
        /// </summary>
        private static XElement AddRelationship(TableMetaData tableDefinition, string fieldName, string foreignKeyFieldSuffix, string relationshipName, string relationshipDesignerName)
        {
            XElement addResult = new XElement("AddRelationship", new XAttribute("tableDefinition", tableDefinition.TableRef), new XAttribute("fieldName", fieldName), new XAttribute("relationshipName", relationshipName), new XAttribute("relationshipDesignerName", relationshipDesignerName));
            try {
                Dictionary<string, RelationshipMetaData> relationships = tableDefinition.Relationships;
                if (relationships.ContainsKey(relationshipName))
                {
                    addResult.Add(
                        "Warning",
                        String.Format("Object {0} already has {1} relationship", tableDefinition.TableRef, relationshipName));
                    return addResult;
                }

                // The designer-name prefix is taken from the table ref. Two '#' parts give the
                // first, as in "Incident#" to "Incident" or "Profile#Employee" to "Profile". Three
                // or more give the third. A ref without '#' gives one part, so t[2] throws and the
                // catch reports it.
                string[] t = tableDefinition.TableRef.Split('#');
                string tableRef = t.Length == 2 ? t[0] : t[2];
                // Strong, forward, required on both sides, with this table holding the foreign key
                // to the other table's RecId. Both relationships added by EnableMspSupport get the
                // tag "Client".
                var rel = new RelationshipMetaData
                          {
                              Tag = "Client",
                              Binding = RelationshipBinding.Strong,
                              Direction = RelationshipDirection.Forward,
                              HereCardinality = RelationshipCardinality.Many,
                              ThereCardinality = RelationshipCardinality.One,
                              HereRequired = true,
                              ThereRequired = true,
                              Implementation = RelationshipImplementation.ForeignKey,
                              LinkTableName = "",
                              ForeignKey = new ForeignKeyFields
                                           {
                                               PKField = "(other)RecId",
                                               FKField = fieldName + "_" + foreignKeyFieldSuffix,
                                               FKCategoryField = null
                                           },
                              Condition = null,
                              DesignerName = string.Format(relationshipDesignerName, tableRef),
                              FullTextSearchIndex = false,
                              UpdateFields = null,
                              IncludeObjectsFromFields = null,
                              TargetDefaultSubtype = null,
                              OwnerTargetSubtypeFieldRef = null,
                              IsASymmetric = false
                          };
                // Added to the in-memory definition; the caller's schema sync persists it.
                relationships.Add(relationshipName, rel);
            } catch (Exception ex)
            {
                addResult.Add("Exception", ex);
                return addResult;
            }
            addResult.Add("Success");
            return addResult;
        }

        /// <summary>
        /// Adds a default-value rule that sets fieldName from CurrentUserField(annotationName), and
        /// does nothing if any default rule for that field already exists, so repeat runs add no
        /// duplicates. For example, "BRADALIN_Client_Valid" gets CurrentUserField("OwnerClient").
        /// </summary>
        private void UpgradeRuleDefinition(RuleMetaData ruleDefinition, string fieldName, string annotationName)
        {
            // Insert default value rules into rule object if they don't already exist
            if (ruleDefinition.DefaultValues.Any(r=>r.FieldName==fieldName))
            {
                return;
            }

            FieldRule defaultValueRule = new FieldRule
            {
                Expression = new ExpressionMetaData()
                {
                    Tree = new ExpressionMetaData.FunctionNode()
                    {
                        FunctionName = "CurrentUserField",
                        Arguments = new List<ExpressionMetaData.ExpressionNode>{
                            new ExpressionMetaData.LiteralNode()
                            {
                                // The single literal argument is the annotation name, which links
                                // this rule to the fields annotated on Profile objects in
                                // EnableMspSupport.
                                Kind = ExpressionMetaData.NodeKind.Literal,
                                Value = annotationName
                            },
                        },
                        Kind = ExpressionMetaData.NodeKind.Function
                    },
                    FieldRefs = new List<string>()
                },
                FieldName = fieldName,
                Disable = false,
            };
            // Changes only the in-memory rule definition; the caller saves it.
            ruleDefinition.DefaultValues.Add(defaultValueRule);
        }

        [WebMethod(Description = "Fill pure validation object flag", EnableSession = false)]
        public string FillPureValidationObjectFlag()
        {
            // Requires a session and admin rights; any later failure is returned as text instead
            // of thrown.
            SessionAssert();
            AdminRightsAssert();
            try
            {
                using (var connection = new Connection(SessionContext))
                {
                    // Table refs in this list never get the flag, even if the update manager
                    // reports them.
                    var ignoredList = new List<string>
                        {
                            "Bradalin_CompositeContract_Mapping#"
                        };
                    // Except removes the ignored refs and also drops duplicate refs, so each table
                    // is visited once.
                    var result = SaaS.WebUI.Staging.DefinitionsUpdateManager.PureValidationTableRefs(SessionContext).Except(ignoredList);
                    foreach (var tableRef in result)
                    {
                        var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, SessionContext, connection);
                        // Missing definitions and ones already flagged are skipped, so a repeat
                        // run writes nothing.
                        if (tableMetaData != null && !tableMetaData.PureValidationObject)
                        {
                            tableMetaData.PureValidationObject = true;
                            // The transaction id is set just for this update and cleared after it.
                            // If Update throws, the clear is not reached and the exception text is
                            // returned.
                            ChangeLogger.SetTxIdInSessionContext(SessionContext);
                            Meta.Writable.Update(tableMetaData, SessionContext, connection);
                            ChangeLogger.ClearTxIdInSessionContext(SessionContext);
                        }
                    }

                    // Returns "Success" only if every update went through. After a failure, tables
                    // saved earlier stay updated.
                    return "Success";
                }
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        [WebMethod(Description = "Fill IsBradalinOwned flag", EnableSession = false)]
        public string FillIsBradalinOwnedFlag()
        {
            // Only definitions whose exact runtime type is in this set are processed; GetType is
            // compared, so derived types do not match.
            var trc = new HashSet<Type> { 
                typeof(TableMetaData), 
                typeof(FormMetaData),
                typeof(GridMetaData),
                typeof(LayoutMetaData),
                typeof(ValidationListDefinition)
            };
            SessionAssert();
            AdminRightsAssert();
            // One timestamp serves both as the start for the elapsed-time report and as the
            // LastModified value written to every changed record.
            var start = DateTime.UtcNow;
            try
            {
                using (var connection = new Connection(SessionContext))
                {
                    var updatedCount = 0;
                    // Iterates the stored definition records. Each is turned into its CLR
                    // definition so the ownership flag can be read and set.
                    var clientDataRecords = DefinitionsUpdateManager.GetDefinitions(SessionContext);
                    foreach (var item in clientDataRecords)
                    {
                        var definition = TableSpecificFunctions.GetDefinition(item, SessionContext, connection);
                        var definitionType = definition.GetType();
                        if (trc.Contains(definitionType))
                        {
                            if (definitionType == typeof(TableMetaData))
                            {
                                var tableMetaData = (TableMetaData)definition;

                                // Table definitions already owned, or those with ExternalData, are
                                // skipped without any write.
                                if (tableMetaData.IsBradalinOwned || tableMetaData.ExternalData != null)
                                {
                                    continue;
                                }

                                tableMetaData.IsBradalinOwned = true;
                                // A table's fields are flagged along with the table, so one
                                // PatchUpdate covers both.
                                foreach (var fieldMetaData in (definition as TableMetaData).Fields.Values)
                                {
                                    fieldMetaData.IsBradalinOwned = true;
                                }
                                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                                // PatchUpdate is used in every branch, each wrapped in its own
                                // set/clear of the transaction id.
                                Meta.Writable.PatchUpdate(tableMetaData, SessionContext, connection);
                                ChangeLogger.ClearTxIdInSessionContext(SessionContext);
                                updatedCount++;
                            }
                            else if (definitionType == typeof(FormMetaData))
                            {
                                var formMetaData = (FormMetaData)definition;

                                if (formMetaData.IsBradalinOwned)
                                {
                                    continue;
                                }

                                formMetaData.IsBradalinOwned = true;
                                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                                Meta.Writable.PatchUpdate(formMetaData, SessionContext, connection);
                                ChangeLogger.ClearTxIdInSessionContext(SessionContext);
                                updatedCount++;
                            }
                            else if (definitionType == typeof(GridMetaData))
                            {
                                var gridMetaData = (GridMetaData)definition;

                                if (gridMetaData.IsBradalinOwned)
                                {
                                    continue;
                                }

                                gridMetaData.IsBradalinOwned = true;
                                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                                Meta.Writable.PatchUpdate(gridMetaData, SessionContext, connection);
                                ChangeLogger.ClearTxIdInSessionContext(SessionContext);
                                updatedCount++;
                            }
                            else if (definitionType == typeof(LayoutMetaData))
                            {
                                var layoutMetaData = (LayoutMetaData)definition;

                                if (layoutMetaData.IsBradalinOwned)
                                {
                                    continue;
                                }

                                layoutMetaData.IsBradalinOwned = true;
                                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                                Meta.Writable.PatchUpdate(layoutMetaData, SessionContext, connection);
                                ChangeLogger.ClearTxIdInSessionContext(SessionContext);
                                updatedCount++;
                            }
                            else if (definitionType == typeof(ValidationListDefinition))
                            {
                                var validationListDefinition = (ValidationListDefinition)definition;

                                if (validationListDefinition.IsBradalinOwned)
                                {
                                    continue;
                                }

                                validationListDefinition.IsBradalinOwned = true;
                                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                                Meta.Writable.PatchUpdate(validationListDefinition, SessionContext, connection);
                                ChangeLogger.ClearTxIdInSessionContext(SessionContext);
                                updatedCount++;
                            }

                            // Reached only for definitions that were just updated, because every
                            // already-owned case continues past it. The record's flag, timestamp
                            // and cached definition are brought in line with the patched object.
                            item.Record["IsBradalinOwned"] = true;
                            item.Record["LastModified"] = start;
                            item.ClrDefinition = definition;
                        }
                    }
                    var timeTaken = DateTime.UtcNow - start;
                    // The "g" TimeSpan format gives results like "Success: 3 items updated in
                    // 0:00:12.345".
                    return string.Format("Success: {0} items updated in {1}", updatedCount, timeTaken.ToString("g"));
                }
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }


        /// <summary>
        /// Scan all LoginID-related fields, like CreatedBy, Owner, ClosedBy, etc. and change their underlying type to nvarchar and length to match Profile#Employee 'LoginID' field length.
        /// </summary>
        [WebMethod(Description = "Scan all LoginID-related fields, like CreatedBy, Owner, ClosedBy, etc. and change their underlying type to nvarchar and length to match Profile#Employee 'LoginID' field length.", EnableSession = false)]
        public XmlDocument SetUnicodeAndSizeToLoginIdRelatedFields()
        {
            // Same rights checks as the other upgrade methods, outside the try.
            AuthAssert(500);
            AdminRightsAssert();

            var root = new XElement("Results");
            var message = new XElement("Message", "Upgrade succeeded");
            root.AddFirst(message);
            // The identity store and LoginID field are read before the try, so a failure here
            // throws out of the method instead of being written into Results.
            var sessionContext = SessionContext;
            var identityStore = new IdentityStore(sessionContext);
            string employeeTableRef = identityStore.CurrentUserTableRef;
            var loginIdField = Meta.Readonly.Get<ReadOnly.ITableMetaData>(employeeTableRef, sessionContext, null).Fields["LoginID"];
            // Uses a local list rather than the shared _updatedTables, so only tables changed in
            // this call are synced.
            var tablesToUpd = new List<TableMetaData>();
            try
            {
                using (IConnection connection = new Connection(sessionContext))
                {
                    // Definitions are fetched with a null connection, while the table existence
                    // check uses the open connection.
                    foreach (var tableDefinition in Meta.Readonly.GetAllBrief(sessionContext, connection).Select(t => Meta.Writable.Get<TableMetaData>(t.TableRef, sessionContext, null)))
                    {
                        var updateDefinition = new XElement("UpdateDefinition", new XAttribute("tableRef", tableDefinition.TableRef));
                        root.Add(updateDefinition);
                        // Same skip rules as IncreaseBOAuditFieldSize, tracked with a flag instead
                        // of branches.
                        bool skipObject = false;
                        // Skip anything that is a view, not a table
                        if (_viewBasedObjects.Contains(tableDefinition.TableRef) ||
                            !DataLayer.SchemaQuery.TableExists(connection, tableDefinition.TableName))
                        {
                            updateDefinition.Add(new XElement("Warning", string.Format("The update was skipped for {0} object because corresponding table {1} doesn't exist in the DB.\n", tableDefinition.TableRef, tableDefinition.TableName)));
                            skipObject = true;
                        }
                        else if (tableDefinition.System)
                        {
                            updateDefinition.Add(new XElement("Warning", string.Format("The update was skipped for {0} object because corresponding table {1} is a system business object.\n", tableDefinition.TableRef, tableDefinition.TableName)));
                            skipObject = true;
                        }

                        if (!skipObject)
                        {
                            var messages = new List<MessageLog>();
                            // The three checks append their findings to messages. Only the two
                            // message kinds tested below lead to changes; the others are ignored.
                            DlBusinessObjectCheckValidation.CheckLoginIdRelatedFieldsInBusinessRules(sessionContext, tableDefinition.TableRef, loginIdField, messages);
                            DlBusinessObjectCheckValidation.CheckValidatedFieldLengthAndType(sessionContext, tableDefinition.TableRef, true, messages);
                            DlBusinessObjectCheckValidation.CheckLoginIdAssignmentsInQuickActions(sessionContext, tableDefinition.TableRef, loginIdField, messages);

                            foreach (var messageLog in messages)
                            {
                                // A flagged field is examined only when the message reports a
                                // wrong LoginID type or a too-short validated-field length.
                                if (messageLog.ExceptionMessageEnum == DlBusinessObjectCheckValidation.DL_BO_INVALID_LOGINID_FIELD_TYPE || 
                                    messageLog.ExceptionMessageEnum == DlBusinessObjectCheckValidation.DL_BO_INVALID_VALIDATEDFIELD_LENGTH)
                                {
                                    // The field name comes from the message's "field" replacement
                                    // value. If it is missing, or is not in this table's Fields,
                                    // the exception is not caught per table and aborts the whole
                                    // run before the sync.
                                    var fieldToFix = (string)messageLog.ReplacementValues["field"];
                                    var fieldDefinition = tableDefinition.Fields[fieldToFix];
                                    // Each property is fixed only if needed. With LoginID at 100,
                                    // a String field of 50 gets both fixes, while a WString of 120
                                    // gets none and is not reported.
                                    bool unicodeOk = fieldDefinition.DataType == MetaDataDefinition.DBDataType.WString;
                                    bool fieldLengthOk = fieldDefinition.Length >= loginIdField.Length;
                                    var fixFieldElement = new XElement("Field", fieldDefinition.FieldName);
                                    if (!unicodeOk)
                                    {
                                        fieldDefinition.DataType = MetaDataDefinition.DBDataType.WString;
                                        fixFieldElement.Add(new XAttribute("Unicode", true));
                                    }
                                    if (!fieldLengthOk)
                                    {
                                        fieldDefinition.Length = loginIdField.Length;
                                        fixFieldElement.Add(new XAttribute("Length", loginIdField.Length));
                                    }
                                    // Only fields that actually changed are reported, and their
                                    // table is queued once even when several fields were fixed.
                                    if (!unicodeOk || !fieldLengthOk)
                                    {
                                        updateDefinition.Add(fixFieldElement);
                                        if (!tablesToUpd.Contains(tableDefinition))
                                        {
                                            tablesToUpd.Add(tableDefinition);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Same sync setup as the other upgrades, limited to the tables changed here.
                    DBMaintain.SyncResult syncResult = DBMaintain.FullSyncMetaData(new DBMaintain.SyncMetaDataParam
                    {
                        ThrowExceptionOnAnyError = false,
                        ThrowExceptionOnAnyWarning = false,
                        UpdateMetadata = true,
                        UpdateAuditMetadata = true,
                        SessionContext = SessionContext,
                        DeletedBusinessObjectDefinitions = Enumerable.Empty<TableMetaData>().ToList(),
                        NewBusinessObjectDefinitions = Enumerable.Empty<TableMetaData>().ToList(),
                        UpdatedBusinessObjectDefinitions = tablesToUpd,
                        Connection = connection,
                    });

                    XElement schemaDef = new XElement("SchemaSynchronization");
                    root.Add(schemaDef);
                    foreach (string warning in syncResult.Warnings)
                    {
                        schemaDef.Add(new XElement("Warning", warning));
                    }
                    foreach (string error in syncResult.Errors)
                    {
                        schemaDef.Add(new XElement("Error", error));
                    }
                    if (!syncResult.Ok)
                    {
                        throw new Exception("Schema synchronization failed");
                    }

                    string cacheKey = new HeatCacheKey(HeatCacheItemType.MetaDataDefinition, SessionContext.ApplicationID()).ToString();
                    // Same local delete and cross-machine reset as elsewhere, using the array
                    // overload of Delete.
                    HeatCacheController.Cache.Delete(new[] { cacheKey });
                    // Let the other machines know
                    HeatCacheController.Cache.ResetCache(new[] { ManagementUtils.CreateSecondarySessionResetRule(new HeatCacheResetRule(sessionContext.ApplicationID()), sessionContext.SessionId()) });
                }
            }
            catch (Exception ex)
            {
                // Here the exception text, rather than an Exception element, goes first in the
                // results.
                message.Remove();
                root.AddFirst(ex.ToString());
            }

            return new XDocument(new object[] { root }).GetXmlDocument();
        }


        /// <summary>
        /// Deserializes quick-action JSON into the writable QuickActionMetaData and returns it as
        /// the read-only interface; the caller clones it back to writable.
        /// </summary>
        private static ReadOnly.IQuickActionMetaData GetQAMetaData(string jsonDef)
        {
            return JsonSerializer.Instance.Deserialize<QuickActionMetaData>(jsonDef);
        }

        /// <summary>
        /// Shorthand that passes null as the third argument, used where cultures are looked up by
        /// object type alone.
        /// </summary>
        private static List<string> GetCulturesForObject(IConnection connection, string objectType)
        {
            return GetCulturesForObject(connection, objectType, null);
        }

        /// <summary>
        /// Renames the stored translation key for one object and culture from oldPropertyName to
        /// newPropertyName.
        /// </summary>
        private static void UpdatePropertyName(IConnection connection, string newPropertyName, string oldPropertyName, string objectType, string objectName, string culture)
        {
            MetaDataTranslationTable.PropertyNameUpdate(newPropertyName, oldPropertyName, objectType, objectName, culture, connection);
        }

        /// <summary>
        /// Update translation keys for grids. Related to untranslated grid headers.
        /// </summary>
        [WebMethod(Description = "Update translation keys for grids. Related to untranslated grid headers.")]
        public void UpdateTranslationKeysForGrids()
        {
            // Only admin rights are checked here, unlike the upgrade methods that also assert a
            // session or authentication.
            AdminRightsAssert();

            // Holds the matched column position for the current localizable value, or -1 when no
            // column matches.
            int index = -1;
            System.Diagnostics.Stopwatch elapsedTime = new System.Diagnostics.Stopwatch();
            // Progress is written straight to the HTTP response as it happens; the method returns
            // nothing.
            Context.Response.Output.WriteLine("Process for update of PropertyNames for lists has started its work.");
            elapsedTime.Start();

            try
            {
                using (var connection = new Connection(SessionContext))
                {
                    // Reads the Definition column of every grid definition row with no filter.
                    Query query = new Query(null);
                    query.Connection = connection;
                    query.AddTable("Bradalin_def_grids");
                    query.AddField("Definition");

                    foreach (var row in query)
                    {
                        GridMetaData grid;
                        grid = JsonObject.JsonToObject<GridMetaData>((string)row.tf["Definition"]);

                        // Each localizable value carries the property path that a translation key
                        // is expected to use.
                        var localizedProperties = MetaDataLocalization.CollectLocalizableValues(grid);
                        // Cultures are looked up for this grid by name, so only locales that have
                        // entries for it are visited.
                        foreach (var locale in GetCulturesForObject(connection, "Bradalin_def_grids", grid.Name))
                        {
                            var translationKeys = GetTranslationKeys(connection, "Bradalin_def_grids", grid.Name, locale);
                            foreach (var localizableValue in localizedProperties)
                            {
                                // A path with no translation key is assumed to be stored under a
                                // positional key. If column "Status" sits at index 2 and a path
                                // contains "/Status/", the key "Columns/2/Header" is renamed to
                                // that path.
                                if (!translationKeys.Contains(localizableValue.PropertyPath))
                                {
                                    // A column matches either by "/FieldRef/" or by
                                    // "/FieldRef#Id/", the second form covering columns that have
                                    // an Id.
                                    index = grid.Columns.FindIndex(c => localizableValue.PropertyPath.Contains($"/{c.FieldRef}/")
                                        || localizableValue.PropertyPath.Contains($"/{c.FieldRef}#{c.Id}/"));
                                    if (index != -1)
                                    {
                                        Context.Response.Output.Write("\tUpdating PropertyName for: {0} grid; {1} locale.", grid.Name, locale.ToUpper());

                                        UpdatePropertyName(connection, localizableValue.PropertyPath, $"Columns/{index}/Header", "Bradalin_def_grids", grid.Name, locale);

                                        Context.Response.Output.WriteLine("  --->  Updated to {0}.", localizableValue.PropertyPath);
                                    }
                                }
                            }
                        }
                    }
                }

                elapsedTime.Stop();
                // Elapsed time is printed as hours:minutes:seconds:milliseconds, for example
                // 00:01:05:042.
                Context.Response.Output.WriteLine("Update process has ended its work. Elapsed time: {0:00}:{1:00}:{2:00}:{3:000}", elapsedTime.Elapsed.Hours, elapsedTime.Elapsed.Minutes, elapsedTime.Elapsed.Seconds, elapsedTime.Elapsed.Milliseconds);
            }
            catch (Exception ex)
            {
                // A failure ends the run with the exception text. Keys renamed before it stay
                // renamed.
                Context.Response.Output.WriteLine("\n\nFailed to update translation key:\n{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Update translation keys for roles. Related to untranslated top tabs.
        /// </summary>
        [WebMethod(Description = "Update translation keys for roles. Related to untranslated top tabs.")]
        public void UpdateTranslationKeysForRoles()
        {
            // Same pattern as the grid method, applied to role desktop definitions.
            AdminRightsAssert();

            MetaDataLocalization.LocalizedPropertyInfo property = null;
            System.Diagnostics.Stopwatch elapsedTime = new System.Diagnostics.Stopwatch();
            Context.Response.Output.WriteLine("Process for update of PropertyNames for roles has started its work.");
            elapsedTime.Start();

            try
            {
                using (var connection = new Connection(SessionContext))
                {
                    Query query = new Query(null);
                    query.Connection = connection;
                    query.AddTable("Bradalin_def_role_desktops");
                    query.AddField("Definition");

                    foreach (var row in query)
                    {
                        RoleWindowOptions roleMetaData = null;

                        roleMetaData = JsonObject.JsonToObject<RoleWindowOptions>((string)row.tf["Definition"]);
                       
                        var localizedProperties = MetaDataLocalization.CollectLocalizableValues(roleMetaData);

                        // Cultures are looked up by object type only, then keys are read per role
                        // and locale.
                        foreach (var locale in GetCulturesForObject(connection, "Bradalin_def_role_desktops"))
                        {
                            var translationKeys = GetTranslationKeys(connection, "Bradalin_def_role_desktops", roleMetaData.RoleID, locale);

                            if (roleMetaData.Workspaces != null)
                            {
                                for (int i = 0; i < roleMetaData.Workspaces.Count; i++)
                                {
                                    // Finds the first localizable path that contains the
                                    // workspace's tab title segment. For a third workspace titled
                                    // "Home", the key "Workspaces/2/tabTitle" is renamed to that
                                    // path.
                                    property = localizedProperties.Find(l => l.PropertyPath.Contains($"Workspaces/{roleMetaData.Workspaces[i].tabTitle}/"));
                                    if (property != null && !translationKeys.Contains(property.PropertyPath))
                                    {
                                        Context.Response.Output.Write("\tUpdating PropertyName for: {0} role; {1} locale.", roleMetaData.RoleID, locale.ToUpper());

                                        UpdatePropertyName(connection, property.PropertyPath, $"Workspaces/{i}/tabTitle", "Bradalin_def_role_desktops", roleMetaData.RoleID, locale);

                                        Context.Response.Output.WriteLine("  --->  Updated to {0}.", property.PropertyPath);
                                    }
                                }
                            }
                            
                            // Mobile workspaces get the same treatment with their own positional
                            // key prefix.
                            if (roleMetaData.MobileWorkspaces != null)
                            {
                                for (int i = 0; i < roleMetaData.MobileWorkspaces.Count; i++)
                                {
                                    property = localizedProperties.Find(l => l.PropertyPath.Contains($"MobileWorkspaces/{roleMetaData.MobileWorkspaces[i].tabTitle}/"));
                                    if (property != null && !translationKeys.Contains(property.PropertyPath))
                                    {
                                        Context.Response.Output.Write("\tUpdating PropertyName for: {0} role; {1} locale.", roleMetaData.RoleID, locale.ToUpper());

                                        UpdatePropertyName(connection, property.PropertyPath, $"MobileWorkspaces/{i}/tabTitle", "Bradalin_def_role_desktops", roleMetaData.RoleID, locale);

                                        Context.Response.Output.WriteLine("  --->  Updated to {0}.", property.PropertyPath);
                                    }
                                }
                            }
                        }
                    }
                }

                elapsedTime.Stop();
                Context.Response.Output.WriteLine("Update process has ended its work. Elapsed time: {0:00}:{1:00}:{2:00}:{3:000}", elapsedTime.Elapsed.Hours, elapsedTime.Elapsed.Minutes, elapsedTime.Elapsed.Seconds, elapsedTime.Elapsed.Milliseconds);
            }
            catch (Exception ex)
            {
                Context.Response.Output.WriteLine("\n\nFailed to update translation key:\n{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Update translation keys for business objects. Related to untranslated formView tabs and rollup relations.
        /// </summary>
        [WebMethod(Description = "Update translation keys for business objects. Related to untranslated formView tabs and rollup relations.")]
        public void UpdateTranslationKeysForBusinessObjectLayouts()
        {
            // Same pattern, applied to business object layout definitions.
            AdminRightsAssert();

            MetaDataLocalization.LocalizedPropertyInfo property = null;
            System.Diagnostics.Stopwatch elapsedTime = new System.Diagnostics.Stopwatch();
            Context.Response.Output.WriteLine("Process for update of PropertyNames for business objects has started its work.");
            elapsedTime.Start();

            try
            {
                using (var connection = new Connection(SessionContext))
                {
                    Query query = new Query(null);
                    query.Connection = connection;
                    query.AddTable("Bradalin_def_businessobjectlayouts");
                    query.AddField("Definition");

                    foreach (var row in query)
                    {
                        LayoutMetaData layoutMetaData = JsonObject.JsonToObject<LayoutMetaData>((string)row.tf["Definition"]);
                        var localizedProperties = MetaDataLocalization.CollectLocalizableValues(layoutMetaData);

                        // Cultures are looked up by object type; keys are read per layout name and
                        // locale.
                        foreach (var locale in GetCulturesForObject(connection, "Bradalin_def_businessobjectlayouts"))
                        {
                            var translationKeys = GetTranslationKeys(connection, "Bradalin_def_businessobjectlayouts", layoutMetaData.Name, locale);

                            for (int i = 0; i < layoutMetaData.Views.Count; i++)
                            {
                                MetaDataDefinition.Revisions.R1.ViewMetaData view = layoutMetaData.Views[i];


                                // Only form views with child panels have tab names to re-key;
                                // other view types are passed over.
                                if (view is FormViewMetaData defaultFormView && defaultFormView.ChildPanels != null)
                                {
                                    // Update tab names
                                    for (int j = 0; j < defaultFormView.ChildPanels.Count; j++)
                                    {
                                        // Matches a tab by its display name within view i. If
                                        // found without a key, "Views/i/ChildPanels/j/DisplayName"
                                        // is renamed to the matched path.
                                        property = localizedProperties.Find(l => l.PropertyPath.Contains($"Views/{i}/ChildPanels/{defaultFormView.ChildPanels[j].DisplayName}/DisplayName"));
                                        if (property != null && !translationKeys.Contains(property.PropertyPath))
                                        {
                                            Context.Response.Output.Write("\tUpdating PropertyName for: {0} business object layout; {1} locale.", layoutMetaData.Name, locale.ToUpper());

                                            UpdatePropertyName(connection, property.PropertyPath, $"Views/{i}/ChildPanels/{j}/DisplayName", "Bradalin_def_businessobjectlayouts", layoutMetaData.Name, locale);

                                            Context.Response.Output.WriteLine("  --->  Updated to {0}.", property.PropertyPath);
                                        }


                                        // Rollup relations of each panel are handled the same way,
                                        // keyed by chain name in the path and by position k in the
                                        // old key.
                                        if (defaultFormView.ChildPanels[j].RollupRels != null)
                                        {
                                            // Update rollup relation names
                                            for (int k = 0; k < defaultFormView.ChildPanels[j].RollupRels.Count; k++)
                                            {
                                                RollupRelationship rollupRel = defaultFormView.ChildPanels[j].RollupRels[k];

                                                property = localizedProperties.Find(l => l.PropertyPath.Contains($"Views/{i}/ChildPanels/{j}/RollupRels/{rollupRel.ChainName}/ChainName"));
                                                if (property != null && !translationKeys.Contains(property.PropertyPath))
                                                {
                                                    Context.Response.Output.Write("\tUpdating PropertyName for: {0} business object layout; {1} locale.", layoutMetaData.Name, locale.ToUpper());

                                                    UpdatePropertyName(connection, property.PropertyPath, $"Views/{i}/ChildPanels/{j}/RollupRels/{k}/ChainName", "Bradalin_def_businessobjectlayouts", layoutMetaData.Name, locale);

                                                    Context.Response.Output.WriteLine("  --->  Updated to {0}.", property.PropertyPath);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                elapsedTime.Stop();
                Context.Response.Output.WriteLine("Update process has ended its work. Elapsed time: {0:00}:{1:00}:{2:00}:{3:000}", elapsedTime.Elapsed.Hours, elapsedTime.Elapsed.Minutes, elapsedTime.Elapsed.Seconds, elapsedTime.Elapsed.Milliseconds);
            }
            catch (Exception ex)
            {
                Context.Response.Output.WriteLine("\n\nFailed to update translation key:\n{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Update translation keys for quick actions. Related to untranslated quick actions expression text.
        /// </summary>
        [WebMethod(Description = "Update translation keys for quick actions. Related to untranslated quick actions expression text.")]
        public void UpdateTranslationKeysForQuickActions()
        {
            // Same pattern, applied to quick-action definitions.
            AdminRightsAssert();

            MetaDataLocalization.LocalizedPropertyInfo property = null;
            System.Diagnostics.Stopwatch elapsedTime = new System.Diagnostics.Stopwatch();
            Context.Response.Output.WriteLine("Process for update of PropertyNames for quick actions has started its work.");
            elapsedTime.Start();

            try
            {
                using (var connection = new Connection(SessionContext))
                {
                    Query query = new Query(null);
                    query.Connection = connection;
                    query.AddTable("Bradalin_def_quick_actions");
                    query.AddField("Definition");

                    foreach (var row in query)
                    {
                        ReadOnly.IQuickActionMetaData autogeneratedQuickAction;
                        // Each definition string is deserialized; a null result is skipped below.
                        autogeneratedQuickAction = GetQAMetaData(row.tf["Definition"].GetString());

                        if (autogeneratedQuickAction != null)
                        {
                            // Only actions whose runtime instance is a LocalizableSystemActionDef
                            // have localized field values to re-key.
                            var quickAction = autogeneratedQuickAction.CloneToWritable();
                            var qa = SystemActionDef.GetRuntimeInstance(quickAction) as LocalizableSystemActionDef;
                            if (qa != null)
                            {
                                var localizedProperties = MetaDataLocalization.CollectLocalizableValues(quickAction);
                                foreach (var locale in GetCulturesForObject(connection, "Bradalin_def_quick_actions", quickAction.Id.ToString()))
                                {
                                    var translationKeys = GetTranslationKeys(connection, "Bradalin_def_quick_actions", quickAction.Id.ToString(), locale);
                                    // Field values come from the runtime instance, in the order
                                    // the positional key counts them.
                                    var values = qa.GetLocalizedFieldValues();
                                    if (values != null)
                                    {
                                        // index follows each value's position in the list. It goes
                                        // up exactly once per value on every path: in the continue
                                        // branch or at the end of the loop body.
                                        int index = 0;
                                        foreach (var fieldValue in values)
                                        {
                                            property = localizedProperties.Find(l => l.PropertyPath.Contains($"FieldValues/{fieldValue.FieldName}/ExpressionText"));
                                            if (property != null)
                                            {
                                                if (translationKeys.Contains(property.PropertyPath))
                                                {
                                                    index++;
                                                    continue;
                                                }
                                                else
                                                {
                                                    Context.Response.Output.Write("\tUpdating PropertyName for: {0} quick action; {1} locale.", quickAction.Id, locale.ToUpper());

                                                    // The old key uses the value's position, so the
                                                    // second value maps "FieldValues/1/ExpressionText"
                                                    // to the matched path.
                                                    UpdatePropertyName(connection, property.PropertyPath, $"FieldValues/{index}/ExpressionText", "Bradalin_def_quick_actions", quickAction.Id.ToString(), locale);

                                                    Context.Response.Output.WriteLine("  --->  Updated to {0}.", property.PropertyPath);
                                                }
                                            }
                                            index++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                elapsedTime.Stop();
                Context.Response.Output.WriteLine("Update process has ended its work. Elapsed time: {0:00}:{1:00}:{2:00}:{3:000}", elapsedTime.Elapsed.Hours, elapsedTime.Elapsed.Minutes, elapsedTime.Elapsed.Seconds, elapsedTime.Elapsed.Milliseconds);
            }
            catch (Exception ex)
            {
                Context.Response.Output.WriteLine("\n\nFailed to update translation key:\n{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Convert '$' to 'USD' in $Default$CurrencyName option in UserOptions table
        /// </summary>
        /// <remarks>WS operations invoking this Function would return 
        /// the alphanumeric code of the default currency under the web servie XML root element </remarks>
        [WebMethod(Description = "Convert '$' to 'USD' in $Default$CurrencyName option in UserOptions table")]
        public string ConvertDefaultCurrencySignToCurrencyCode()
        {
            // Only admin rights are checked. Exceptions from the conversion are not caught here
            // and reach the caller.
            AdminRightsAssert();

            string convertedToCode = ConvertDefaultCurrencySignToCode(SessionContext);
            // Produces "Completed successfully: no conversion required" when nothing changed,
            // otherwise for example "Completed successfully: converted to USD".
            return string.Format("Completed successfully: {0}",
                                 string.IsNullOrEmpty(convertedToCode)
                                     ? "no conversion required"
                                     : string.Format("converted to {0}", convertedToCode));
        }

        /// <summary>
        /// Opens its own connection for the overload that does the work and disposes it afterwards.
        /// </summary>
        private static string ConvertDefaultCurrencySignToCode(ISessionContext sessionContext)
        {
            using (IConnection connection = new Connection(sessionContext))
            {
                return ConvertDefaultCurrencySignToCode(sessionContext, connection);
            }
        }

        private static string ConvertDefaultCurrencySignToCode(ISessionContext sessionContext, IConnection connection)
        {
            // A missing default option means there is nothing to convert, and null is returned.
            string currencySign = UserOptionController.GetDefaultOption(connection, "$Default$CurrencyName");
            if (currencySign != null)
            {
                var currencyList = CurrencyController.GetCurrencyList(sessionContext, connection);
                // A value that already equals a known currency code, ignoring case, is left as is;
                // "usd" matches "USD", so null is returned.
                if (!currencyList.Any(
                             c =>
                             string.Equals(c.CurrencyCode, currencySign, StringComparison.OrdinalIgnoreCase)))
                {
                    // Resolves the sign to a code and stores it as the default currency; the code
                    // is returned for the report.
                    string currencyCode = GetCurrencyCodeFromCurrencySign(currencySign, currencyList);
                    CurrencyController.SetDefaultCurrency(currencyCode, sessionContext, connection);
                    return currencyCode;
                }
            }
            return null;
        }

        private static string GetCurrencyCodeFromCurrencySign(string currencySign, IEnumerable<CurrencyInfo> currencyList)
        {
            // "$" is mapped to "USD" directly, without consulting the currency list.
            if (currencySign == "$")
            {
                return "USD";
            }

            // Any other sign must match exactly one currency's sign, ignoring case. Zero or
            // several matches throw InvalidOperationException listing the matched codes.
            var codes = currencyList
                .Where(c => string.Equals(c.CurrencySign, currencySign, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.CurrencyCode);
            if (codes.Count() == 1)
            {
                return codes.First();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Multiple or zero currencies ('{0}') for the currency sign: {1}", string.Join(",", codes.ToArray()), currencySign));
            }
        }

        /// <summary>
        /// Rebuilds an expression by printing it to text at width 80 and parsing it again in the
        /// validation-list evaluation context for tableRef. A null expression returns null without
        /// parsing.
        /// </summary>
        private static ExpressionMetaData GetExpression(ExpressionMetaData expr, string tableRef, ISessionContext sessionContext)
        {
            if (expr == null) { return null; }
            var status = new ExpressionStatus.Status(sessionContext, null, null, null, null)
            {
                functionEvalContext = ExpressionFunction.EvalContext.TestForValidationList,
                doDetailedValidation = false,
                doSuggestions = false,
                tableRef = tableRef,
            };
            // The printed text is the only input to the parser, so anything the printer leaves out
            // is lost from the rebuilt expression.
            var text = ExpressionPrinter.ExpressionToString(expr, sessionContext, null, 80, null);
            var result = ExpressionParser2.ParseExpression(text, null, status);
            return result;
        }

        /// <summary>
        /// Replaces each toolbar item's hidden and disabled expressions with their reparsed forms.
        /// Returns true when at least one reparse returned non-null; a null list returns false.
        /// </summary>
        private static bool ProcessToolbar(string tableRef, List<ObjectToolbarItemMetaData> toolbarItems, ISessionContext sessionContext)
        {
            bool result = false;
            if (toolbarItems != null)
            {
                foreach (var toolbarItem in toolbarItems)
                {
                    var hiddenExpressionp = GetExpression(toolbarItem.HiddenExpression, tableRef, sessionContext);
                    if (hiddenExpressionp != null)
                    {
                        toolbarItem.HiddenExpression = hiddenExpressionp;
                        result = true;
                    }

                    var disabledExpression = GetExpression(toolbarItem.DisabledExpression, tableRef, sessionContext);
                    if (disabledExpression != null)
                    {
                        toolbarItem.DisabledExpression = disabledExpression;
                        result = true;
                    }
                }
            }
            return result;
        }

        [WebMethod(Description = "Synchronize metadata permissions with IsBradalinOwned flag", EnableSession = false)]
        public string SynchronizeMetadataPermissionsWithIsBradalinOwnedFlag()
        {
            SessionAssert();
            AdminRightsAssert();
            try
            {
                // Delegates the whole sync to the patch's ApplyFix and returns its text; any
                // exception is returned as text instead of thrown.
                return DataLayer.MetadataPatches.SynchronizeMetadataPermissionsWithIsBradalinOwnedFlagPatch.ApplyFix(SessionContext);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }
    }
}
