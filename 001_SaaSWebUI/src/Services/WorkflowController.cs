/*
 * Imports and exports workflow definitions as XML, creates new definition versions, and scans
 * definition XML for the quick actions, sub-workflows and fields it refers to. On import,
 * importWorkflowXML deserializes the document, requires its object type to match the target
 * workflow type, and can optionally check embedded references; importWorkflow then builds a
 * WorkflowBrief and insertWorkflowDefinition writes copied quick actions and the new definition
 * row in a single transaction. Export runs the other way: writeWorkflowXML emits the same element
 * layout that import reads. Most public entry points take an optional outer connection; when none
 * is passed they open one and dispose it themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using DataLayer;
using static DataLayer.Meta;
using DataLayer.MetaData.ReverseIndex;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.handlers;
using SaaS.WebUI.Core;
using SaaS.WebUI.Management;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.RulesBuilders;
using SaaS.WebUI.WorkflowMetadataServices;
using ServiceManager.Logging;
using ServiceManager.MetaDataDefinition;
using QuickAction = DataLayer.QuickAction.QuickActionsController;
using SaaS.WebUI.BPE;

namespace SaaS.WebUI.Services
{
    public partial class WorkflowController
    {
        public static string importWorkflowXML(string wfXML, string wfTypeRecId, ISessionContext context, string workflowId = "")
        {
            // Passes no outer connection, so the called overload opens and disposes its own, and
            // skips the reference checks.
            return importWorkflowXML(wfXML, wfTypeRecId, context, (IConnection) null, workflowId, false);
        }

        public static string importWorkflowXML(string wfXML, string wfTypeRecId, ISessionContext context,
            IConnection outerConnection, string workflowId, bool toValidate = false)
        {
            // XmlResolver is cleared so external entities and DTD references are not resolved
            // while the uploaded text is read.
            var workflowReader = new StringReader(wfXML);

            var ser = new XmlSerializer(typeof(WorkflowVersionInformation));
            var objreader = new XmlTextReader(workflowReader) { XmlResolver = null };

            // Ownership rule: a connection created here is disposed before returning, while a
            // caller-supplied connection is left open for the caller.
            var connection = outerConnection ?? new Connection(context);

            try
            {
                var wvInfo = (WorkflowVersionInformation)ser.Deserialize(objreader);
                using (outerConnection == null ? connection : null)
                {
                    // The XML's WorkflowType.ObjectType must equal the business object of the
                    // target workflow type, otherwise the import is refused.
                    var typeInfo = getWorkflowType(wfTypeRecId, context, connection);
                    if (typeInfo.strType == wvInfo.WorkflowType.ObjectType)
                    {
                        // Validation is opt-in: the first reference whose object type differs from
                        // the target type aborts the import with an exception naming that type.
                        if (toValidate)
                        {
                            var quickActionError = isQuickActionValid(typeInfo.strType,
                                wvInfo.WorkflowDefinition.Details, wvInfo.WorkflowDefinition.ExceptionHandling,
                                context, connection);
                            if (!string.IsNullOrEmpty(quickActionError))
                            {
                                throw new Exception(string.Format("{0} - [{1}]",
                                    S._S("Invalid Object Type in QuickAction"), quickActionError));
                            }

                            var subWorkflowError = isSubWorkflowValid(typeInfo.strType,
                                wvInfo.WorkflowDefinition.Details, context, connection);
                            if (!string.IsNullOrEmpty(subWorkflowError))
                            {
                                // isSubWorkflowValid marks an unknown workflow type by prefixing
                                // its id with "@null"; Substring(5) removes those five characters,
                                // so "@nullABC" is reported as "ABC".
                                if (subWorkflowError.StartsWith("@null"))
                                {
                                    throw new Exception(string.Format("{0} - [{1}]",
                                        S._S("Invalid Workflow Type "), subWorkflowError.Substring(5)));
                                }
                                else
                                {
                                    throw new Exception(string.Format("{0} - [{1}]",
                                        S._S("Invalid Object Type in InvokeWorkflow"), subWorkflowError));
                                }
                            }
                        }

                        // Returns the record id of the newly inserted definition, or an empty
                        // string when importWorkflow finds no type or definition.
                        return importWorkflow(wvInfo, wfTypeRecId, context, connection, workflowId);
                    }
                    else
                    {
                        throw new Exception(string.Format("{0} - [{1}]", S._S("Invalid Object Type context"),
                            wvInfo.WorkflowType.ObjectType));
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Any InvalidOperationException raised in the try block becomes this message; that
                // includes XmlSerializer's error for malformed XML and the row-count check in
                // insertWorkflowDefinition.
                throw new Exception(S._S("Invalid XML file format"));
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Dispose();
                }
            }
        }

        private static string isQuickActionValid(string boType, String wfDetails, String wfExceptionHandling,
            ISessionContext context, IConnection connection)
        {
            // Ids are pulled from both the details and the exception-handling XML; ids with no
            // stored action definition are skipped, not treated as errors.
            var qaIds = getQuickActionsUsed(wfDetails, wfExceptionHandling);
            foreach (var qaId in qaIds)
            {
                var action = QuickAction.GetActionDefinition(qaId, context, connection);
                if (action == null) continue;
                // The action's TableRef is normalized before it is compared with the workflow's
                // object type string.
                var boTableRef = QuickActionObjectType(action.TableRef);
                if (!boTableRef.Equals(boType))
                {
                    // Returns the first mismatching object type; an empty string means every
                    // resolvable quick action matches.
                    return boTableRef;
                }
            }

            return string.Empty;
        }

        public static string QuickActionObjectType(string tableRef)
        {
            // Converts a table reference to an object type: "Order#" ends with "#" and becomes
            // "Order", while "Order#Line" becomes "Order.Line".
            return tableRef.EndsWith("#") ? tableRef.Replace("#", "") : tableRef.Replace("#", ".");
        }

        private static string isSubWorkflowValid(string boType, String wfDetails, ISessionContext context,
            IConnection connection)
        {
            // Scans the details text for invoke-workflow blocks and compares the workflow type
            // each one names with boType; the tags must match exactly, with no whitespace between
            // them.
            var invokeTag = "<type>invokeworkflow</type>";
            var paramNameTag = "<name>workflow</name>";
            var valueTag = "<param><value>";
            var valueEndTag = "</value>";
            var wfRecId = string.Empty;

            var index = wfDetails.IndexOf(invokeTag);
            while (index > -1)
            {
                // Looks forward for the parameter named "workflow", then backward from that point
                // for the nearest preceding value tag.
                index = wfDetails.IndexOf(paramNameTag, index + invokeTag.Length);
                if (index > -1)
                {
                    // Because the value comes before its name inside a param, the search runs
                    // backward from the name.
                    index = wfDetails.LastIndexOf(valueTag, index);
                    if (index > -1)
                    {
                        var startPos = index + valueTag.Length;
                        // The id is the text between the value tag and the next closing value tag.
                        var length = wfDetails.IndexOf(valueEndTag, startPos) - startPos;
                        wfRecId = wfDetails.Substring(index + valueTag.Length, length);
                        var wfInfo = getWorkflowType(wfRecId, context, connection);
                        // Returns "@null" plus the id when the referenced type cannot be loaded,
                        // the object type when it differs, and otherwise moves on to the next
                        // invoke block.
                        if (wfInfo == null)
                        {
                            return "@null"+wfRecId;
                        }
                        else if (!wfInfo.strType.Equals(boType))
                        {
                            return wfInfo.strType;
                        }

                        // Continues after the value just read; whenever a search returns -1 the
                        // loop ends, and an empty string is returned.
                        index = wfDetails.IndexOf(invokeTag, index + valueTag.Length + length);
                    }
                }
            }

            return string.Empty;
        }

        public static string importWorkflow(WorkflowVersionInformation wfInfo, string wfTypeRecId,
            ISessionContext context, IConnection connection, string workflowId = "")
        {
            // The write-permission check on the business object runs only when the request carries
            // an exclusion list that does not include the workflow manager component.
            var tableName = GetWorkflowObjectType(wfTypeRecId, connection);
            var ReadOnlyExclusionList = (List<string>)HttpContext.Current.Items[ContextConst.MetaReadOnlyExclusionList];
            if (ReadOnlyExclusionList != null && !ReadOnlyExclusionList.Contains(CentralConfig.Contract.MetaDataReadOnlyExclusion.supportedComponents[CentralConfig.Contract.MetaReadOnlyExclusionComponentKey.WorkflowManager], StringComparer.OrdinalIgnoreCase))
                MetaDataPermissionsController.ValidateBOPermissions<WorkflowType>(tableName, Op.Update, context, connection);
            // Nothing is inserted, and "" is returned, when the type id does not resolve or the
            // XML has no WorkflowDefinition element.
            if (getWorkflowType(wfTypeRecId, context, connection) != null && wfInfo.WorkflowDefinition != null)
            {
                var wfbObj = new WorkflowBrief();
                wfbObj.strName = wfInfo.WorkflowDefinition.Name;
                wfbObj.strDetails = wfInfo.WorkflowDefinition.Details;
                wfbObj.triggerDetails = wfInfo.WorkflowDefinition.TriggerDetails;
                wfbObj.exceptionHandling = wfInfo.WorkflowDefinition.ExceptionHandling;
                // The import is placed under the current highest major version of this type;
                // insertWorkflowDefinition then assigns the next minor DefVersion.
                wfbObj.majorVersion = getMaxMajorDefVersion(wfTypeRecId, context, connection);
                wfbObj.quickActions = new List<QuickActionInfo>();
                // Exported quick actions are carried along with their original ids;
                // insertWorkflowDefinition stores them as new actions and rewrites those ids in
                // the details.
                if (wfInfo.QuickActions.QuickAction != null)
                {
                    for (var i = 0; i < wfInfo.QuickActions.QuickAction.Count(); i++)
                    {
                        wfbObj.quickActions.Add(
                            new QuickActionInfo
                            {
                                Id = wfInfo.QuickActions.QuickAction[i].Id,
                                ObjectId = wfInfo.QuickActions.QuickAction[i].ObjectId,
                                Name = wfInfo.QuickActions.QuickAction[i].Name,
                                Definition = wfInfo.QuickActions.QuickAction[i].Definition,
                                ActionType = wfInfo.QuickActions.QuickAction[i].ActionType,
                                GroupName = wfInfo.QuickActions.QuickAction[i].GroupName
                            });
                    }
                }

                return insertWorkflowDefinition(wfbObj, wfTypeRecId, context, connection, workflowId);
            }

            return "";
        }

        public static string ExportWorkflow(string wfDefRecId, ISessionContext context)
        {
            // The null literal binds to the IConnection overload, which resolves the workflow type
            // id from the definition id before exporting.
            return ExportWorkflow(wfDefRecId, context, null);
        }

        public static string ExportWorkflow(string wfDefRecId, ISessionContext context,
            IConnection outerConnection = null)
        {
            var connection = outerConnection ?? new Connection(context);
            // Disposes only a connection it opened itself; using on a null reference does nothing.
            using (outerConnection == null ? connection : null)
            {
                var wfTypeRecId = getWorkflowTypeId(wfDefRecId, context, connection);
                return ExportWorkflow(wfDefRecId, wfTypeRecId, context, connection);
            }
        }

        public static string ExportWorkflow(string wfDefRecId, string wfTypeRecId, ISessionContext context,
            IConnection outerConnection = null)
        {
            // Closing the XmlTextWriter in writeWorkflowXML also closes this StringWriter, but the
            // text it collected can still be read through ToString.
            var resOutput = new StringWriter();
            var connection = outerConnection ?? new Connection(context);
            using (outerConnection == null ? connection : null)
            {
                writeWorkflowXML(resOutput, wfDefRecId, wfTypeRecId, context, connection);
            }

            return resOutput.ToString();
        }

        public static void writeWorkflowXML(TextWriter resOutput, string wfDefRecId, string wfTypeRecId,
            ISessionContext context, IConnection connection)
        {
            // Item1 of the result is the type brief and Item2 is the definition brief; either can
            // be null, and each null section is simply left out of the XML.
            var typedefinition =
                getActiveWorkflowTypeAndDefinition(wfDefRecId, wfTypeRecId, context, connection);
            var wfbObj = typedefinition.Item2;
            var wtbObj = typedefinition.Item1;

            // Fetches the quick actions used by the definition so they can be embedded and
            // recreated on import.
            var quickActionList = getQuickActionsForDefinition(wfbObj, context, connection);

            var xw = new XmlTextWriter(resOutput);
            xw.WriteStartDocument();
            xw.WriteStartElement("WorkflowVersionInformation");

            // WriteElementString escapes markup, so definition XML is stored as element text and
            // comes back as the same string when importWorkflowXML deserializes it.
            if (wfbObj != null)
            {
                xw.WriteStartElement("WorkflowDefinition");
                xw.WriteElementString("Name", wfbObj.strName);
                xw.WriteElementString("Details", wfbObj.strDetails);
                xw.WriteElementString("TriggerDetails", wfbObj.triggerDetails);
                xw.WriteElementString("ExceptionHandling", wfbObj.exceptionHandling);
                xw.WriteEndElement();
            }

            if (wtbObj != null)
            {
                xw.WriteStartElement("WorkflowType");
                xw.WriteElementString("Name", wtbObj.strName);
                xw.WriteElementString("DisplayName", wtbObj.strDisplayName);
                xw.WriteElementString("ObjectType", wtbObj.strType);
                xw.WriteElementString("Description", wtbObj.strDescription);
                xw.WriteEndElement();
            }

            // The QuickActions element is always written, even when it has no children.
            xw.WriteStartElement("QuickActions");
            foreach (QuickActionInfo curQA in quickActionList)
            {
                xw.WriteStartElement("QuickAction");
                xw.WriteElementString("Id", curQA.Id);
                xw.WriteElementString("ObjectId", curQA.ObjectId);
                xw.WriteElementString("Name", curQA.Name);
                xw.WriteElementString("Definition", curQA.Definition);
                xw.WriteElementString("ActionType", curQA.ActionType);
                xw.WriteElementString("GroupName", curQA.GroupName);
                xw.WriteEndElement();
            }

            xw.WriteEndElement();

            xw.WriteEndElement();
            xw.WriteEndDocument();
            // Closing the writer also closes the TextWriter that was passed in.
            xw.Close();
        }

        public static List<string> getQuickActionsUsed(String wfDetails, String wfExceptionHandling)
        {
            var resultList = new List<string>();
            // When both inputs are null or empty the result is an empty list; when only one is
            // missing, concatenation treats the null as empty text.
            if (string.IsNullOrEmpty(wfDetails) && string.IsNullOrEmpty(wfExceptionHandling))
            {
                return resultList;
            }

            // Captures the QAID value of a quick action property, made of word characters and
            // hyphens: "<value>ab-12</value><name>QAID</name>" yields "ab-12". The tag sequence
            // must appear exactly, with no whitespace.
            var regex =
                new Regex(
                    "<property><name>QuickAction</name><groups><group><param><value>([\\w-]+?)</value><name>QAID</name></param></group></groups></property>");
            var matches = regex.Matches(wfDetails + wfExceptionHandling);
            for (var curMatch = 0; curMatch < matches.Count; curMatch++)
            {
                if (matches[curMatch].Groups.Count > 0)
                {
                    // Group 1 is the captured id; an id used more than once is added once per
                    // occurrence.
                    resultList.Add(matches[curMatch].Groups[1].Value);
                }
            }

            return resultList;
        }

        public static List<string> GetworkflowIds(List<string> workflowTypeLinkRecIds, ISessionContext context,
            IConnection connection)
        {
            // Selects the RecId of every definition whose WorkflowTypeLink_RecID appears in the
            // given list, using the caller's connection.
            var defQuery = new ObjectQuery(context, false, PasswordFieldBehavior.NoPassword)
            {
                Connection = connection
            };
            var defTable = defQuery.AddTable("Frs_def_workflow_definition#");
            defQuery.AddField(defTable.TableKey, "RecId", null);

            defQuery.AddWhere(r =>
                SQLFunctions.In(
                    r.of[defTable.TableKey, "WorkflowTypeLink_RecID"], workflowTypeLinkRecIds),
                false);

            List<string> workflowIds = new List<string>();
            workflowIds.AddRange(defQuery.Select(r => r.of[defTable.TableKey, "RecId"].FetchString()));

            return workflowIds;
        }

        /// <summary>
        /// Maps a workflow type record to a brief using direct casts, so each column must hold a
        /// value of the cast type.
        /// </summary>
        private static WorkflowBrief CreateWorkflowEntityFromRecord(Record record, ObjectTable typeTable)
        {
            return new WorkflowBrief
            {
                strId = (string)record.of[typeTable.TableKey, "RecId"],
                strName = (string)record.of[typeTable.TableKey, "Name"],
                strDisplayName = (string)record.of[typeTable.TableKey, "DisplayName"],
                lastModifiedDateTime = (DateTime)record.of[typeTable.TableKey, "LastModDateTime"],
                strLastModBy = (string)record.of[typeTable.TableKey, "LastModBy"],
                createdDateTime = (DateTime)record.of[typeTable.TableKey, "CreatedDateTime"],
                strCreatedBy = (string)record.of[typeTable.TableKey, "CreatedBy"],
                strType = (string)record.of[typeTable.TableKey, "ObjectType"],
                strDescription = (string)record.of[typeTable.TableKey, "Description"],
                category = (string)record.of[typeTable.TableKey, "Category"]
            };
        }

        public static WorkflowBrief getWorkflowDefinition(string wfDefRecId, string wfTypeRecId, ISessionContext context,
            IConnection outerConnectionnull = null)
        {
            // Returns only the definition half of the type-and-definition pair.
            return getActiveWorkflowTypeAndDefinition(wfDefRecId, wfTypeRecId, context, outerConnectionnull).Item2;
        }

        public static updateWorkflowdefResponse updateWorkflowVersion(string wfDefRecId,
            string wfTypeRecId, bool markActive, bool markPublished, DateTime lastModified, ISessionContext context)
        {
            // Opens a connection for the call and disposes it afterwards.
            using (var connection = new Connection(context))
            {
                return updateWorkflowVersion(wfDefRecId, wfTypeRecId, markActive, markPublished, lastModified,
                    context, connection);
            }
        }

        public static updateWorkflowdefResponse createWorkflowDefinition(string wfDefRecId,
            string wfTypeRecId, DateTime lastModified, ISessionContext context, IConnection outerConnection = null)
        {
            var connection = outerConnection ?? new Connection(context);
            using (outerConnection == null ? connection : null)
            {
                var tableName = GetWorkflowObjectType(wfTypeRecId, connection);
                // The null-conditional means that with no HTTP context the list is null and the
                // permission check is skipped; a failed check is returned as ok = false instead of
                // being thrown.
                var ReadOnlyExclusionList = (List<string>)HttpContext.Current?.Items[ContextConst.MetaReadOnlyExclusionList];
                if (ReadOnlyExclusionList != null && !ReadOnlyExclusionList.Contains(CentralConfig.Contract.MetaDataReadOnlyExclusion.supportedComponents[CentralConfig.Contract.MetaReadOnlyExclusionComponentKey.WorkflowManager], StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        MetaDataPermissionsController.ValidateBOPermissions<WorkflowType>(tableName, Op.Update, context,
                            connection);
                    }
                    catch (Exception ex)
                    {
                        return new updateWorkflowdefResponse { ok = false, message = ex.Message, };
                    }
                }

                var lstWFB = new List<WorkflowBrief>();
                if (!string.IsNullOrEmpty(wfDefRecId))
                {
                    var wfbObj = getWorkflowDefinition(wfDefRecId, wfTypeRecId, context, connection);
                    if (wfbObj != null)
                    {
                        // Optimistic concurrency: the caller's last-modified time must equal the
                        // stored one exactly, otherwise a conflict response is returned and
                        // nothing is written.
                        if (wfbObj.lastModifiedDateTime == lastModified)
                        {
                            // A published definition is copied into a new row, and the response
                            // carries that new unpublished version; an unpublished one is returned
                            // unchanged.
                            if (wfbObj.IsPublished) // if publish then do a new version
                            {
                                var id = insertWorkflowDefinition(wfbObj, wfTypeRecId, context, connection);
                                lstWFB.Add(getWorkflowDefinition(id, wfTypeRecId, context, connection));
                                return new updateWorkflowdefResponse
                                {
                                    ok = true,
                                    data = lstWFB
                                };
                            }

                            lstWFB.Add(wfbObj);
                            return new updateWorkflowdefResponse
                            {
                                ok = true,
                                data = lstWFB
                            };
                        }

                        return new updateWorkflowdefResponse
                        {
                            ok = false,
                            message = "Data conflict please reload the page."
                        };
                    }

                    return new updateWorkflowdefResponse
                    {
                        ok = false,
                        message = "Workflow definition missing"
                    };
                }

                // With no definition id, a new definition is created from the type brief under the
                // type's highest major version. Its null details and trigger fields are stored as
                // empty strings, and only this branch sets strTypeRecId.
                var wfType = getWorkflowType(wfTypeRecId, context, connection);
                if (wfType != null)
                {
                    wfType.majorVersion = getMaxMajorDefVersion(wfTypeRecId, context, connection);
                    var wfbNewObj = getWorkflowDefinition(insertWorkflowDefinition(wfType, wfTypeRecId, context, connection),
                        wfTypeRecId, context, connection);
                    lstWFB.Add(wfbNewObj);

                    return new updateWorkflowdefResponse
                    {
                        ok = true,
                        data = lstWFB,
                        strTypeRecId = wfTypeRecId
                    };
                }

                return new updateWorkflowdefResponse
                {
                    ok = false,
                    message = "Workflow object type missing"
                };
            }
        }

        private static string insertQuickAction(QuickActionInfo curQA, ISessionContext context, IConnection connection)
        {
            // Each copied quick action becomes a new internal action with a fresh GUID; fields
            // left blank in its deserialized definition are filled from the exported info, with
            // ObjectId used as TableRef.
            var quickAction = SaaS.WebUI.QuickActions.QuickActionsController.DeserializeActionType(curQA.Definition, curQA.ActionType);
            quickAction.IsInternal = true;
            quickAction.Id = System.Guid.NewGuid().ToString();
            if (string.IsNullOrEmpty(quickAction.ActionType))
            {
                quickAction.ActionType = curQA.ActionType;
            }

            if (string.IsNullOrEmpty(quickAction.Name))
            {
                quickAction.Name = curQA.Name;
            }

            if (string.IsNullOrEmpty(quickAction.GroupName))
            {
                quickAction.GroupName = curQA.GroupName;
            }

            if (string.IsNullOrEmpty(quickAction.TableRef))
            {
                quickAction.TableRef = curQA.ObjectId;
            }

            Meta.Writable.Insert(quickAction, context, connection);

            // The new id replaces the exported id wherever it appears in the workflow text.
            return quickAction.Id.ToString();
        }

        public const string QuameniaAutomationRunbooks = "DALLELIX_Automation_Runbooks";

        private static string insertWorkflowDefinition(WorkflowBrief wfbObj, string wfTypeRecId, ISessionContext context,
            IConnection connection, string id = "")
        {
            // Read before the transaction starts; the new row gets DefVersion = max + 1, so a
            // maximum of 4 gives version 5.
            var defVersion =
                getMaxDefVersion(wfTypeRecId, wfbObj.majorVersion, context, connection);
            // Quick-action inserts, the definition row, the metadata touch and the change log all
            // commit together or roll back together.
            var t = connection.StartTransaction();
            try
            {
                if (wfbObj.quickActions != null && wfbObj.quickActions.Count() > 0)
                {
                    foreach (QuickActionInfo curQA in wfbObj.quickActions)
                    {
                        var recId = insertQuickAction(curQA, context, connection);
                        if (recId == null)
                        {
                            t.Rollback();
                            return null;
                        }

                        // Plain text replacement of every occurrence of the old id in both the
                        // details and the exception handling, for example "a1" becomes the new
                        // GUID throughout.
                        wfbObj.strDetails = wfbObj.strDetails.Replace(curQA.Id, recId);
                        wfbObj.exceptionHandling = wfbObj.exceptionHandling?.Replace(curQA.Id, recId);
                    }
                }


                var cmdWfDef = new Insert("Frs_def_workflow_definition") { Connection = connection };
                // A caller-supplied id (import with workflowId) is reused; otherwise a new GUID is
                // generated for the application.
                id = string.IsNullOrEmpty(id) ? DataLayer.ODB.NewGuid(context.ApplicationID()) : id;
                cmdWfDef.SetValue("RecId", id);
                cmdWfDef.SetValue("WorkflowTypeLink_RecID", wfTypeRecId);
                cmdWfDef.SetValue("CreatedBy", context.LoginID());
                cmdWfDef.SetValue("LastModBy", context.LoginID());
                // New rows always start inactive, unpublished and not deleted.
                cmdWfDef.SetValue("IsActive", false);
                cmdWfDef.SetValue("IsPublished", false);
                cmdWfDef.SetValue("IsDeleted", false);
                cmdWfDef.SetValue("DefVersion", defVersion + 1);
                // A major version of 0 means none was found, so 1 is stored.
                cmdWfDef.SetValue("MajorDefVersion", wfbObj.majorVersion == 0 ? (short) 1 : wfbObj.majorVersion);
                cmdWfDef.SetValue("Details", wfbObj.strDetails != null ? wfbObj.strDetails : "");
                cmdWfDef.SetValue("CreatedDateTime", DateTime.UtcNow);
                cmdWfDef.SetValue("LastModDateTime", DateTime.UtcNow);
                cmdWfDef.SetValue("WorkflowTypeLink_Category", "Frs_def_workflow_type");
                cmdWfDef.SetValue("TriggerDetails", wfbObj.triggerDetails != null ? wfbObj.triggerDetails : "");
                // Blank or whitespace-only exception handling is stored as NULL, while null
                // details and trigger details are stored as empty strings.
                cmdWfDef.SetValue("ExceptionHandling",
                    wfbObj.exceptionHandling == null || wfbObj.exceptionHandling.Trim().Equals("")
                        ? null
                        : wfbObj.exceptionHandling);
                var result = cmdWfDef.Execute();
                // Exactly one row must be inserted; any other count throws, which rolls the
                // transaction back.
                if (result != 1)
                {
                    throw new InvalidOperationException(string.Format(
                        "insertWorkflowDefinition : Error: inserted {0} records.", result));
                }

                var tableName = GetWorkflowObjectType(wfTypeRecId, connection);
                // Rewrites the business object's table metadata so its last-modified time reflects
                // the workflow change.
                SetObjectLastModDateTime(tableName, connection, context);

                var metadataAccess = new WorkflowMetadataAccess(context);
                // When DDL tracking is enabled, the metadata reader is switched to in-memory
                // validation before the new definition XML is read back.
                metadataAccess.InMemoryValidator = DdlController.IsTrackingEnabled(connection);

                // The stored definition is reread as metadata XML so the change log records the
                // saved form; OldXml stays null because this is a creation ("C").
                var newXml = metadataAccess.GetXmlDefinition(connection, MetadataType.Workflow, id);

                // Log change log
                var state = new ChangeLogState
                {
                    ToLog = true,
                    OpType = "C",
                    ObjectId = id,
                    ObjectType = MetadataType.Workflow.ToString(),
                    OldXml = null,
                    NewXml = newXml,
                    OnBusinessObject = newXml.ReadBusinessObjectB4Pluralized()
                };
                ChangeLogger.LogChangeLog(context, connection, new[] { state });

                t.Commit();
            }
            catch
            {
                // Any failure, including the row-count check, rolls back every insert made in this
                // transaction before the exception is rethrown.
                t.Rollback();
                throw;
            }

            return id;
        }

        public static updateWorkflowdefResponse createWorkflowType(string workflowName, string workflowDisplayName, string workflowDescription,
            string objectType, bool isInternal, ISessionContext context, string id = "")
        {
            // Opens a connection for the call and disposes it afterwards.
            using (var connection = new Connection(context))
            {
                return createWorkflowType(workflowName, workflowDisplayName, workflowDescription, objectType,
                    isInternal, context, connection, id);
            }
        }

        /// <summary>
        /// Collects the value of every "field" parameter in every property group of every block in
        /// a scenario XML; any parse error is logged and whatever was collected so far is returned.
        /// </summary>
        private static List<string> GetFieldsModified(string xml, ISessionContext session, IConnection connection)
        {
            var flds = new List<string>();
            try
            {
                // Turns a namespace declaration such as xmlns="x" into a plain attribute _="x", so
                // elements are read as unqualified; every occurrence of the text "xmlns" is
                // replaced, not just attributes.
                xml = xml.Replace("xmlns", "_");
                var stringReader = new StringReader(xml);
                var xmlSerializer = new XmlSerializer(typeof(scenario));
                // Replace is required to parse the xml with xmlNameSpace
                var reader = new XmlTextReader(stringReader) { XmlResolver = null };
                scenario result = (scenario)xmlSerializer.Deserialize(reader);

                var blocksExist = BlocksExist(result);

                if (blocksExist)
                {
                    for (var i = 0; i < result.blocks.block.Length; i++)
                        if (result.blocks.block[i].blockProperties.property != null)
                            foreach (var p in result.blocks.block[i].blockProperties.property)
                                if (p.groups != null)
                                    foreach (var grp in p.groups.group)
                                        AddFields(ref flds, grp);
                }
            }
            catch (Exception ex)
            {
                var log = new LogAccess();
                log.LogError(SubSystemID.MSXML, LoggingContext.FromSessionContext(session), ex, null, null);
            }

            return flds;
        }

        private static bool BlocksExist(scenario result)
        {
            // A scenario with a missing or empty block list yields no fields.
            return result.blocks != null && result.blocks.block != null && result.blocks.block.Length != 0;
        }

        private static void AddFields(ref List<string> fields, XMLPropertyGroup group)
        {
            // Parameter names are compared case-insensitively, and values are added as strings,
            // duplicates included.
            if (group.param != null)
                for (var x = 0; x < group.param.Length; x++)
                    if (group.param[x].name.Equals("field", StringComparison.OrdinalIgnoreCase))
                        fields.Add(group.param[x].value.ToString());
        }

        private static void AddFieldRefs(string tableRef, string workflowId, List<string> fields,
            ISessionContext session)
        {
            // Uses its own connection rather than the caller's; the finally block closes it on the
            // early return too.
            var conn = new Connection(session);
            try
            {
                var context = new MetaDataReverseIndexContext(session, conn);
                context.RefType = "Workflow";
                context.RefId = workflowId;
                // When the reverse index for this workflow is not populated, no references are
                // recorded.
                if (!MetaDataReverseIndex.IsPopulated(context)) return;

                AddReferences(tableRef, fields, context);

                // The references gathered by AddReferences are written in one bulk insert after
                // all fields have been added.
                MetaDataReverseIndex.BulkInsertRefs(context);
            }
            finally
            {
                conn.Close();
            }
        }

        private static void AddReferences(string tableRef, List<string> fields, MetaDataReverseIndexContext context)
        {
            // A null field list records nothing.
            if (fields is null)
            {
                return;
            }
            foreach (var fld in fields)
            {
                // Each field is registered as referenced by a workflow on the given table, under
                // the context's RefId.
                MetaDataReverseIndex.AddFieldRefs(tableRef, fld, null, null, "Workflow",
                    context, null, null);
            }
        }

        /// <summary>
        /// Reads the table metadata and writes it back unchanged, which refreshes its last
        /// modification; a non-en-US session is swapped for an en-US one so both the read and the
        /// write use that language.
        /// </summary>
        private static void SetObjectLastModDateTime(string tableRef, IConnection connection, ISessionContext context)
        {
            if (context.LanguageId().ToString() != "en-US")
            {
                // Builds the en-US session from the current session key and the current HTTP
                // context.
                var newContext = new SessionContext(ManagementInstance.ValidateSession(context.SessionKey(), true, null),
                    "en-US", "en-US", SaaS.WebUI.Context.ContextConverter.Convert((HttpContext.Current)));
                var objMetadata =
                    Meta.Readonly.Get<TableMetaData>(tableRef, newContext, connection);
                Meta.Writable.Update(objMetadata, newContext, connection);
            }
            else
            {
                var objMetadata =
                    Meta.Readonly.Get<TableMetaData>(tableRef, context, connection);
                Meta.Writable.Update(objMetadata, context, connection);
            }
        }
    }
}
