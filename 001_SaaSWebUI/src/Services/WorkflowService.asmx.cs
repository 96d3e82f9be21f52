/*
 * Exposes workflow helpers to remote callers as ASP.NET SOAP and script web methods. Most methods
 * turn the session key, and usually the tenant id, into a SessionContext through GetContext and
 * then hand off to a controller or to metadata lookups. The quick action methods share one
 * pattern: log entry, RunAction.Run, log exit, and on failure look up the quick action's name so
 * the error text is readable. Metadata methods read table metadata through Meta.Readonly and
 * flatten it into strings or small public DTO classes that serialize easily. RunSavedSearch builds
 * and pages an ObjectQuery itself and reads it over its own Connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services;
using SaaS.WebUI.ServiceAPI;
using DataLayer;
using ServiceManager.Logging;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.AppServer.Contract;
using SaaS.WebUI.Handlers;
using HEAT.ValidationList.Controllers;
using HEAT.ObjectMatching.Controllers;
using ExtJsSearchCondition = MetaDataDefinition.Revisions.R1.SearchCondition;
using TableMetaData = MetaDataDefinition.Revisions.R1.TableMetaData;
using KeyValuePair = System.Collections.Generic.KeyValuePair<string, string>;
using Connection = DataLayer.Connection;


namespace SaaS.WebUI.Services
{
    /// <summary>
    /// WorkflowService is an ASP.NET Web Service that allows approved clients to access Workflows and Adapters workflow actions from the class generated from the workflow designer.
    /// WorkflowService can be accessed by URL under: {URL}/Services/WorkflowService.asmx.
    /// The methods are described in the WSDL.{URL}/Services/WorkflowService.asmx?WSDL.
    /// </summary>
    [WebService(Namespace = "SaaS.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    public class WorkflowService : ServiceAPIBase
    {

        /// <summary>
        /// One static logger shared by every request on this service; it is created once when the
        /// class is first used.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Result shape returned by DeleteObject, which fills it from the controller's response.
        /// </summary>
        public class DeleteObjectStatus
        {
            /// <summary>
            /// Set from the controller result's OK() check.
            /// </summary>
            public bool IsSuccess;
            /// <summary>
            /// Null when the result carried no error text; otherwise an array holding the whole
            /// message text as one element.
            /// </summary>
            public string[] ErrorMessages;
        }

        /// <summary>
        /// Passes the hours-of-operation id or name straight to the controller, using a context
        /// built from tenant and session.
        /// </summary>
        [WebMethod]
        public List<DataLayer.HOPdefinition.Schedule> GetHOPSchedules(string sessionKey, string tenantId, string sHopIdOrName)
        {
            return SaaS.WebUI.HoursOfOperation.Controllers.HoursOfOperationController.GetHOPSchedules(sHopIdOrName, GetContext(tenantId, sessionKey));
        }
        /// <summary>
        /// Forwards the start times and durations to the hours-of-operation controller, which
        /// computes the target date-times; this method only supplies the context.
        /// </summary>
        [WebMethod]
        public DateTime[] GetTargetDateTime(string sessionKey, string tenantId, string hopId, DateTime[] startDateTime, int[] duration)
        {
            return SaaS.WebUI.HoursOfOperation.Controllers.HoursOfOperationController.GetTargetDateTime(hopId, startDateTime, duration, GetContext(tenantId, sessionKey));
        }
        /// <summary>
        /// Forwards paired start and end times to the controller to compute durations; no checks
        /// happen here.
        /// </summary>
        [WebMethod]
        public int[] GetDuration(string sessionKey, string tenantId, string hopId, DateTime[] startDateTime, DateTime[] endDateTime)
        {
            return SaaS.WebUI.HoursOfOperation.Controllers.HoursOfOperationController.GetDuration(hopId, startDateTime, endDateTime, GetContext(tenantId, sessionKey));
        }

        /// <summary>
        /// Public serializable DTO declared by this service; none of the methods shown here fill
        /// it.
        /// </summary>
        public class BusinessObjectType
        {
            public string Name;
            public string RefName;
        }

        /// <summary>
        /// Filled by GetBOMetaData: n holds the relationship's DesignerName and type holds its key
        /// in the metadata's Relationships dictionary.
        /// </summary>
        public class RelationshipType
        {
            public string n;
            public string type;
        }

        /// <summary>
        /// GetBOMetaData creates one of these for every result but sets none of its members.
        /// </summary>
        public class LifeCycle
        {
            public string n;
            public string v;
        }

        /// <summary>
        /// Filled by GetBOMetaData from field metadata: n is DisplayName, p is FieldName, r is
        /// Nullable, t is the DataType enum value as text, and l is Length.
        /// </summary>
        public class FieldType
        {
            public string n;
            public string p;
            public bool r;
            public string t;
            public int l;
        }

        /// <summary>
        /// Flat copy of table metadata built by GetBOMetaData, so callers do not need the metadata
        /// types themselves.
        /// </summary>
        public class BusinessObjectMetaData
        {
            public List<RelationshipType> Relationships;
            public LifeCycle LifeCycle;
            public List<FieldType> Fields;
            public string PrimaryKey;
            public string BaseTypeName;
            public string SubTypeName;
            public string TypeSelectorFieldRef;
            public string DisplayField;
        }

        /// <summary>
        /// Returns the export data definition for a quick action by forwarding to the action
        /// controller.
        /// </summary>
        [WebMethod]
        public IntegrationConnector.DataContract.ExportDataDef GetExportDataDef(string sessionKey, string quickActionId, string tenantId)
        {
            return SaaS.WebUI.Action.ActionController.GetExportDataDef(quickActionId, GetContext(tenantId, sessionKey));
        }

        /// <summary>
        /// This method is to execute Quick Action with the specifed ID.
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="QuickActionId">Remote Quick action's Id</param>
        /// <param name="ContextBusObId">Remore Quick action's Context Busob Id</param>
        [WebMethod]
        public void ExecuteRemoteQuickActionById(string sessionKey, string tenantId, string QuickActionId, string ContextBusObId, out string outputMsg)
        {
            // The context is built from the session key alone; tenantId is only used in the log
            // and error text below.
            SessionContext context = GetContext(sessionKey);
             
            SaveAndActionResponse response;
            try
            {
                _logger.LogDebug(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), string.Format("+WorkflowService.ExecuteRemoteQuickActionById Tenant:{0}", tenantId));
                response = RunAction.Run(QuickActionId, ContextBusObId, context, new global::DataLayer.ExecuteAction());
                _logger.LogDebug(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), string.Format("-WorkflowService.ExecuteRemoteQuickActionById Tenant:{0}", tenantId));
            }
            catch (Exception ex)
            {
                // Runs only when RunAction.Run throws. The quick action's name is looked up so the
                // log shows a readable name, and the id is used instead when the metadata is
                // missing or has an empty name.
                var qa = Meta.Readonly.Get<QuickActionMetaData>(QuickActionId, context);
                string qaName = (qa != null && !string.IsNullOrEmpty(qa.Name)) ? qa.Name : QuickActionId;

                _logger.LogError(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), ex,
                    string.Format("WorkflowService.ExecuteRemoteQuickActionById failed for tenant {0} and quick action '{1}': {2}.",
                    tenantId, qaName, ex.Message), null);
                // A bare throw rethrows the original exception with its stack trace after logging.
                throw;
            }

            // Two failure cases are reported through ThrowSoapException: no response at all, or a
            // response whose error collection reports errors. A response with a null errors object
            // counts as success.
            if (response == null || (response.errors != null && response.errors.HasErrors()))
            {
                var qa = Meta.Readonly.Get<QuickActionMetaData>(QuickActionId, context);
                string qaName = (qa != null && !string.IsNullOrEmpty(qa.Name)) ? qa.Name : QuickActionId;

                if (response == null)
                    ThrowSoapException(string.Format("WorkflowService.ExecuteRemoteQuickActionById failed for unknown reason for tenant {0} and quick action '{1}'.",
                        tenantId, qaName));
                else
                    ThrowSoapException(string.Format("WorkflowService.ExecuteRemoteQuickActionById failed for tenant {0} and quick action '{1}': {2}.",
                        tenantId, qaName, response.errors.GetMessageText()));
            }

            // Defaults to an empty string when the response carries no post action to report.
            outputMsg = string.Empty;
            // Each level is checked before indexing, so the message is only read when the first
            // post action exists and has a non-null second element.
            if (response.PostActions != null && response.PostActions.Count > 0 && response.PostActions[0] != null && response.PostActions[0][1] != null)
            {
                // The second element of the first post action is unboxed as a string key/value
                // pair.
                var v = (KeyValuePair)response.PostActions[0][1];
                // The key decides the status prefix. For example, key "Error" with value "Bad
                // input" gives "-1|Bad input", while any other key with value "Done" gives
                // "0|Done".
                outputMsg = (v.Key.Equals("Error") ? "-1|" : "0|") + v.Value;
            }
        }

        /// <summary>
        /// This method is to execute Quick Action with the specifed ID.
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="QuickActionId">Quick action's Id</param>
        /// <param name="ContextBusObId">Quick action's Context Busob Id</param>
        [WebMethod]
        public void ExecuteQuickActionById(string sessionKey, string tenantId, string QuickActionId, string ContextBusObId, out string newBOId)
        {
            // Same run, log and error flow as ExecuteRemoteQuickActionById, but it returns the ids
            // of created objects instead of a message.
            SessionContext context = GetContext(sessionKey);

            SaveAndActionResponse response;
            try
            {
                _logger.LogDebug(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), string.Format("+WorkflowService.ExecuteQuickActionById Tenant:{0}", tenantId));
                response = RunAction.Run(QuickActionId, ContextBusObId, context, new global::DataLayer.ExecuteAction());
                _logger.LogDebug(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), string.Format("-WorkflowService.ExecuteQuickActionById Tenant:{0}", tenantId));
            }
            catch (Exception ex)
            {
                var qa = Meta.Readonly.Get<QuickActionMetaData>(QuickActionId, context);
                string qaName = (qa != null && !string.IsNullOrEmpty(qa.Name)) ? qa.Name : QuickActionId;

                _logger.LogError(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), ex,
                    string.Format("WorkflowService.ExecuteQuickActionById failed for tenant {0} and quick action '{1}': {2}.",
                    tenantId, qaName, ex.Message), null);
                throw;
            }

            if (response == null || (response.errors != null && response.errors.HasErrors()))
            {
                // Only on failure: for ids that start with "_AdvancedTask", the part after the
                // first comma is used for the name lookup and the error text. For example,
                // "_AdvancedTask,X" looks up "X". An id with no comma would make the [1] index
                // throw.
                if (QuickActionId.StartsWith("_AdvancedTask")) QuickActionId = QuickActionId.Split(',')[1];
                var qa = Meta.Readonly.Get<QuickActionMetaData>(QuickActionId, context);
                string qaName = (qa != null && !string.IsNullOrEmpty(qa.Name)) ? qa.Name : QuickActionId;

                if (response == null)
                    ThrowSoapException(string.Format("WorkflowService.ExecuteQuickActionById failed for unknown reason for tenant {0} and quick action '{1}'.",
                        tenantId, qaName));
                else
                    ThrowSoapException(string.Format("WorkflowService.ExecuteQuickActionById failed for tenant {0} and quick action '{1}': {2}.",
                        tenantId, qaName, response.errors.GetMessageText()));                
            }

            // All new object ids are joined with commas in the order the dictionary enumerates its
            // values. For example, values "A1" and "B2" give "A1,B2". A null dictionary gives an
            // empty string.
            newBOId = (response.newObjectIds != null)
                ? string.Join(",", response.newObjectIds.Values.ToArray())
                    : string.Empty;
        }

        /// <summary>
        /// This method is to execute Quick Action with the specifed ID.
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="QuickActionId">Quick action's Id</param>
        /// <param name="ContextBusObId">Quick action's Context Busob Id</param>
        [WebMethod]
        public void ExecuteQuickActionByMultiIds(string sessionKey, string tenantId, string QuickActionId, string ContextBusObId, string OtherBusObId)
        {
            // Same flow as ExecuteQuickActionById, except RunAction.Run also receives a second
            // object id, and nothing is returned on success.
            SessionContext context = GetContext(sessionKey);

            SaveAndActionResponse response;
            try
            {
                _logger.LogDebug(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), string.Format("+WorkflowService.ExecuteQuickActionByMultiIds Tenant:{0}", tenantId));
                // OtherBusObId is passed as the extra final argument, which is what sets this call
                // apart from the single-id variants.
                response = RunAction.Run(QuickActionId, ContextBusObId, context, new global::DataLayer.ExecuteAction(), OtherBusObId);
                _logger.LogDebug(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), string.Format("-WorkflowService.ExecuteQuickActionByMultiIds Tenant:{0}", tenantId));
            }
            catch (Exception ex)
            {
                var qa = Meta.Readonly.Get<QuickActionMetaData>(QuickActionId, context);
                string qaName = (qa != null && !string.IsNullOrEmpty(qa.Name)) ? qa.Name : QuickActionId;

                _logger.LogError(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), ex,
                    string.Format("WorkflowService.ExecuteQuickActionByMultiIds failed for tenant {0} and quick action '{1}': {2}.",
                    tenantId, qaName, ex.Message), null);
                throw;
            }          

            if (response == null || (response.errors != null && response.errors.HasErrors()))
            {
                var qa = Meta.Readonly.Get<QuickActionMetaData>(QuickActionId, context);
                string qaName = (qa != null && !string.IsNullOrEmpty(qa.Name)) ? qa.Name : QuickActionId;

                if (response == null)
                    ThrowSoapException(string.Format("WorkflowService.ExecuteQuickActionByMultiIds failed for unknown reason for tenant {0} and quick action '{1}'.",
                        tenantId, qaName));
                else
                    ThrowSoapException(string.Format("WorkflowService.ExecuteQuickActionByMultiIds failed for tenant {0} and quick action '{1}': {2}.",
                        tenantId, qaName, response.errors.GetMessageText()));                
            }
        }


        //this API is used to get simple properties of the BO since BOMetaData is both complex and private
        [WebMethod]
        public BusinessObjectMetaData GetBOMetaData(string sessionKey, string tenantId, string BOType)
        {
            // A null result means the type was not found, and the method returns null instead of
            // throwing.
            var m = Meta.Readonly.Get<ITableMetaData>(BOType, GetContext(tenantId, sessionKey));
            if (m != null)
            {
                // The lists are created up front, so a type with no relationships or fields still
                // returns empty lists rather than nulls.
                var boMetadata = new BusinessObjectMetaData()
                {
                    Relationships = new List<RelationshipType>(),
                    LifeCycle = new LifeCycle(),
                    Fields = new List<FieldType>()
                };

                boMetadata.PrimaryKey = m.PrimaryKeyFieldRef;
                boMetadata.TypeSelectorFieldRef = m.TypeSelectorFieldRef;
                boMetadata.BaseTypeName = m.TableName;
                boMetadata.SubTypeName = m.SubtypeName;
                boMetadata.DisplayField = m.DisplayFieldRef;

                // Each relationship becomes one entry in dictionary enumeration order, with the
                // dictionary key stored as type.
                foreach (var relationshipPair in m.Relationships)
                {
                    boMetadata.Relationships.Add(new RelationshipType
                        {
                            n = relationshipPair.Value.DesignerName,
                            type = relationshipPair.Key
                        }
                    );
                }
               
                // Each field is copied in the Fields dictionary's enumeration order; the data type
                // is sent as its enum name text.
                foreach (var fieldPair in m.Fields)
                {
                    boMetadata.Fields.Add(new FieldType
                        {
                            n = fieldPair.Value.DisplayName,
                            p = fieldPair.Value.FieldName,
                            r = fieldPair.Value.Nullable,
                            t = fieldPair.Value.DataType.ToString(), //convert to whatever data type representation fits this web service best
                            l = fieldPair.Value.Length
                        }
                    );
                }
                                
                return boMetadata;
            }

            return null;
        }

        /// <summary>
        /// Get the list of bo link fields
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="sessionKey"></param>
        /// <param name="BOType"></param>
        /// <returns></returns>
        [WebMethod(Description="Return corresponding BO link fields")]
        //Link field name and Reference Table is a pair, so we need have it in one string seperated by comma
        public string GetBOLinkFields(string sessionKey, string tenantId, string BOType)
        {
                 
            // Accumulates comma-separated pairs of the form TableRef.FieldKey,LinkTableRef, and
            // stays empty when the type is unknown or has no linked fields.
            string retStr = string.Empty;

            var tableMeta = Meta.Readonly.Get<TableMetaData>(BOType, GetContext(tenantId , sessionKey)); 
            if (tableMeta == null) { return retStr; }

            foreach (KeyValuePair<string, FieldMetaData> fieldKvp in tableMeta.Fields)
            {
                // Only fields whose Link and LinkTableRef are both set count as link fields; all
                // others are skipped.
                if (tableMeta.Fields[fieldKvp.Key].Link !=null && tableMeta.Fields[fieldKvp.Key].Link.LinkTableRef != null)
                {                   
                    if (!string.IsNullOrEmpty(retStr)) retStr += ",";
                    // A comma separates both the pairs and the two halves of each pair. For
                    // example, table ref T with linked fields F1→L1 and F2→L2 gives
                    // "T.F1,L1,T.F2,L2", so callers must read the items two at a time.
                    retStr += tableMeta.TableRef + "." + fieldKvp.Key + "," + tableMeta.Fields[fieldKvp.Key].Link.LinkTableRef;
                }
            }

           return retStr;
        }

        /// <summary>
        /// Get corresponding validation table field name for BO validated field
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="sessionKey"></param>
        /// <param name="BOType"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return corresponding validation table field name for BO validated field")]
        public string GetBOFieldValidationName(string sessionKey, string tenantId, string BOType, string fieldName)
        {
            // The type name is turned into the ref form used for the lookup: every dot becomes
            // '#', so "A.B" becomes "A#B", and a name with no dot gets a trailing '#', so "A"
            // becomes "A#".
            if (BOType.Contains("."))
            {
                BOType = BOType.Replace(".", "#");
            }
            else
            {
                BOType += "#";
            }

            var tableMeta = Meta.Readonly.Get<ITableMetaData>(BOType, GetContext(tenantId , sessionKey));
            if (tableMeta == null) { return string.Empty; }

            // The field is read from ValidatedFields by name with no existence check before its
            // ValidatorRef is used.
            var validationField = tableMeta.ValidatedFields[fieldName];

            // A field with no validator yields an empty string, and no database connection is
            // opened.
            if (validationField.ValidatorRef == null) { return string.Empty; }

            // A second context is built for the connection. The using block disposes the
            // connection on every return path inside it.
            using (var connection = new Connection(GetContext(tenantId, sessionKey)))
            {               
                var validationList = SCValidationListController.GetValidationDef(validationField.ValidatorRef, connection);
                if (validationList == null) { return string.Empty; }
                // Returns the FieldRef of the validation list's store value, or an empty string
                // when the list or its store value is missing.
                return validationList.StoreValue == null ? string.Empty : validationList.StoreValue.FieldRef;
            }
        }

        /// <summary>
        /// This method gets the Related BO for a parentBO & its specific Relation entered on adapter and not the Relationship selected while creating the Workflow.
        /// </summary>
        /// <param name="parentBO">The parent BO for which related BO has to be determined.</param>
        /// <param name="relationshipName">The relationship of the parentBO whose related BO has to be determined.</param>
        /// <returns>Related BO name as string</returns>
        [WebMethod(Description = "Return related BO name for a parentBO & its specific Relation")]
        public string GetBOForRelationship(string parentBO, string relationshipName, string sessionKey, string tenantId)
        {
            // Forwards to the workflow controller. Note that the session key and tenant id come
            // after the BO arguments in this signature.
            return BPE.WorkflowController.getBOForRelationship(parentBO, relationshipName, GetContext(tenantId, sessionKey));
        }               

        /// <summary>
        /// This method deletes an object.
        /// </summary>
        /// <param name="BOType">Object type</param>
        /// <param name="keyFieldName">Key field name</param>
        /// <param name="keyFieldValue">Key field value</param>
        /// <returns>DeleteObjectStatus</returns>
        [WebMethod]
        public DeleteObjectStatus DeleteObject(string sessionKey, string tenantId, string BOType, string keyFieldName, string keyFieldValue)
        {
            // Deletion is done by the workflow controller with the key field name and value
            // supplied by the caller.
            var result = BPE.WorkflowController.DeleteObject(BOType, keyFieldName, keyFieldValue, GetContext(tenantId, sessionKey));
            // A null error collection yields null text, which the status below turns into a null
            // ErrorMessages array.
            string messageText = (result.errors != null) ? result.errors.GetMessageText() : null;
            return new DeleteObjectStatus()
            {
                IsSuccess = result.OK(),
                ErrorMessages = (string.IsNullOrEmpty(messageText)) ? null : new string[] { messageText }
            };
        }

        /// <summary>
        /// This method runs a saved search.
        /// </summary>
        /// <param name="searchId">Saved search ID</param>
        /// <param name="startRow">First row to return (0 is first record in rowset).</param>
        /// <param name="numRows">Total number of rows to return.</param>
        /// <param name="fieldNames">Individual field names to return.</param>
        /// <returns></returns>
        [WebMethod]
        public List<List<WebServiceBusinessObject>> RunSavedSearch(string sessionKey, string tenantId, string searchId, int startRow, int numRows, List<string> fieldNames)
        {
            // One context serves the definition lookup, the query and the connection.
            var context = GetContext(tenantId, sessionKey);

            // A missing saved search stops the call with an ArgumentException carrying a localized
            // message.
            var searchDef = SearchController.GetSearchDefinitionWithConditions(searchId, context);

            if (searchDef == null)
                throw new ArgumentException(SaaS.WebUI.S._S("Saved search not found."));

            var serializer = new ExtJs.JavaScriptSerializer();
            // The stored query text is parsed as JSON into the list of search conditions that the
            // grid search helper consumes.
            var query = serializer.Deserialize<List<ExtJsSearchCondition>>(searchDef.Query);

            var oq = new ObjectQuery(context);
            // The saved search's object becomes the single table of the query, and its key and
            // metadata drive the filters, fields and sorting below.
            var t = oq.AddTable(searchDef.ObjectId);
            
            //filter query
            GridData2.AddSearchInfoToQuery(context, oq, t, new GridSearchInfo
            {
                ObjectName = t.Table.TableRef,
                Query = query,
            });

            //field names
            if (fieldNames == null)
            {
                // With no field names given, every stored field of the table is both selected and
                // reported, and the same list is reused to build the output values.
                fieldNames = new List<string>();
                foreach (var f in t.Table.Fields.Values)
                {
                    if (f.Stored)
                    {
                        fieldNames.Add(f.FieldName);
                        oq.AddField(t.TableKey, f.FieldName);
                    }
                }
            }
            else
            {
                // Caller-supplied names are added as given, and their order sets the order of
                // FieldValues in each result.
                foreach (var f in fieldNames)
                {
                    oq.AddField(t.TableKey, f);
                }
            }

            var tableKey = t.TableKey;
            // Rows are sorted by primary key ascending, so paging by startRow and numRows follows
            // a fixed order.
            var sortField = t.Table.PrimaryKeyFieldRef;

            oq.AddOrderBy(r => r.of[tableKey, sortField], MetaDataDefinition.OrderByDirection.Ascending);

            // Adds the administrative filter field to the query before it is turned into a paging
            // query.
            oq.AddFrsAdminFilterField();

            // The window starts at startRow, zero based, and holds up to numRows rows.
            using (PagingQuery pagingQuery = oq.BuildPagingQuery(startRow, numRows))
            using (var conn = new Connection(context))
            {
                // The paging query reads through this connection, so it must be set before the
                // rows are enumerated.
                pagingQuery.Connection = conn;
                // Each row becomes a list holding exactly one business object, so the outer list
                // has one entry per row. ToList collects the results inside the using blocks, so
                // reading ends before the connection is disposed.
                return pagingQuery
                    .Select(r => new List<WebServiceBusinessObject>
                        {
                            new WebServiceBusinessObject
                            {
                                // Alias is always empty and RecID comes from the primary key,
                                // whether or not the key was among the requested fields.
                                Alias = string.Empty,
                                BusinessObjectName = t.Table.DesignerName,
                                RecID = r.of[t, t.Table.PrimaryKeyFieldRef].GetString(),
                                TableRef = t.Table.TableRef,
                                FieldValues = fieldNames
                                    .Select(f => new WebServiceFieldValue
                                    {
                                        Name = f,
                                        Value = r.of[t, f].GetValue()
                                    }).ToList()
                            }
                        }).ToList();
            } 
        }

        /// <summary>
        /// This method returns the list of distinct Ref and Name values of a validation list.
        /// </summary>
        /// <param name="validationListName">Validation list name</param>
        /// <param name="constraintValue">Constraint value to filter values (for Stood Up event and Ask For Signature action)</param>
        /// <returns>List<Pair<RefName, Name>></returns>
        [WebMethod]
        public List<string[]> GetValidationListValues(string sessionKey, string tenantId, string validationListName, string constraintValue)
        {
            // Forwards to the workflow controller; the context argument comes first there, unlike
            // in the other forwarding calls.
            return BPE.WorkflowController.GetValidationData(GetContext(tenantId, sessionKey), validationListName, constraintValue);
        }

        /// <summary>
        /// This method SynchronizeEmployee is to setup the user in EVREREN based on your LDAP server.
        /// </summary>
        /// <param name="ldapConfigurationName">Ldap configuration name</param>
        [WebMethod]
        public void SynchronizeProfileEmployeeFromLdap(string sessionKey, string tenantId, string ldapConfigurationName)
        {
            try
            {
                // Synchronization by configuration name is done entirely by the LDAP service.
                LdapService.PerformSynchronizationByName(ldapConfigurationName, GetContext(tenantId, sessionKey));
            }
            catch (Exception exception)
            {
                // In the error path the context is rebuilt from the session key alone and logged
                // through a locally created logger rather than the static one. The exception is
                // then thrown again.
                var context = GetContext(sessionKey);
                LogAccess _logger = new LogAccess();
                _logger.LogError(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), exception, string.Format(" Tenant:{0}", tenantId));
                throw exception;
            }
        }

        /// <summary>
        /// This method returns object reference and table name of the Employee BO.
        /// </summary>
        /// <param name="objectName">Employee BO name</param>
        /// <param name="objectTableName">Employee BO table name</param>
        /// <param name="objectTableRef">Employee BO table ref</param>
        [WebMethod]
        public void GetUserObject(string sessionKey, out string objectName, out string objectTableName, out string objectTableRef)
        {
            // Both identity-store methods read from an IdentityStore built for the caller's
            // session.
            IdentityStore store = new IdentityStore(GetContext(sessionKey));
            objectTableRef = store.CurrentUserTableRef;
            objectTableName = store.CurrentUserTableName;
            // When the store exists the table name is returned; otherwise the ref is returned with
            // every '#' turned into '.', so "X#Y" becomes "X.Y".
            objectName = store.Exists ? objectTableName : objectTableRef.Replace("#", ".");
        }

        /// <summary>
        /// This method returns object reference and table name of the Employee BO.
        /// </summary>
        /// <param name="objectName">Employee BO name</param>
        /// <param name="objectTableName">Employee BO table name</param>
        /// <param name="objectTableRef">Employee BO table ref</param>
        [WebMethod]
        public void GetContactStoreObject(string sessionKey, out string objectName, out string objectTableName, out string objectTableRef)
        {
            IdentityStore store = new IdentityStore(GetContext(sessionKey));
            objectTableRef = store.ContactStoreTableRef;
            objectTableName = store.ContactStoreTableName;
            // Same naming rule as GetUserObject, applied to the contact store's table ref and
            // name.
            objectName = store.Exists ? objectTableName : objectTableRef.Replace("#", ".");
        }

        /// <summary>
        /// This method Validate InsertChild Quick Action
        /// </summary>
        /// <param name="actionKeys"></param>
        /// <param name="actionValues"></param>
        /// <param name="sessionKey"></param>
        [WebMethod]
        public void ValidateInsertChildQuickAction(List<string> actionKeys, List<string> actionValues, string sessionKey, string tenantId)
        {
            SessionContext context = GetContext(sessionKey);
            // Sets a transaction id in the context before validation, so the controller runs with
            // it already in place.
            DataLayer.ChangeLogger.SetTxIdInSessionContext(context);
            try
            {
                // Validation is done by the quick actions controller, which receives the keys and
                // values lists as given.
                SaaS.WebUI.QuickActions.QuickActionsController.ValidateInsertChildQuickAction(actionKeys, actionValues, context);
                _logger.LogDebug(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), new Exception(string.Format("WorkflowService.ValidateInsertChildQuickAction Tenant:{0}", tenantId)));
            }
            catch (Exception ex)
            {
                // The failure is logged with the tenant id, then the same exception object is
                // thrown again.
                _logger.LogError(SubSystemID.WEBUI, LoggingContext.FromSessionContext(context), ex, string.Format("WorkflowService.ValidateInsertChildQuickAction Tenant:{0}", tenantId));
                throw ex;
            }
        }
    }
}
