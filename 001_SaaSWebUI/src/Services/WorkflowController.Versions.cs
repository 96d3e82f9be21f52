/*
 * Reads and writes workflow definitions (versions) and creates workflow types, on a connection the
 * caller supplies; only getActiveWorkflowTypeAndDefinition opens its own when given none.
 * QueryDefinitions fetches a type's non-deleted definitions, and CreateDefinitionBrief maps each
 * row to a WorkflowBrief with defaults for null columns. The version-number and active-definition
 * lookups build on these two. updateWorkflowVersion checks the caller's last-modified time before
 * writing and, when activating, leaves the chosen definition as its type's only active one. Quick
 * actions referenced by a definition are resolved into serialized QuickActionInfo entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using QuickActionStore = DataLayer.QuickAction.QuickActionsController;

namespace SaaS.WebUI.Services
{
    public partial class WorkflowController
    {
        /// <summary>
        /// Columns QueryDefinitions fetches and CreateDefinitionBrief reads; IsDeleted is only
        /// filtered on, not mapped.
        /// </summary>
        private static readonly string[] WorkflowDefinitionFields =
        {
            "RecId", "WorkflowTypeLink_RecID", "IsActive", "IsPublished", "DefVersion", "MajorDefVersion", "Details", "TriggerDetails",
            "ExceptionHandling", "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime"
        };

        /// <summary>
        /// Returns null without querying when the id is empty, and null when no row matches. Runs
        /// on the caller's connection and does not dispose it.
        /// </summary>
        public static WorkflowBrief getWorkflowType(string wfTypeRecId, ISessionContext context, IConnection connection)
        {
            if (string.IsNullOrEmpty(wfTypeRecId))
            {
                return null;
            }

            var query = new ObjectQuery(context, false, PasswordFieldBehavior.NoPassword) { Connection = connection };
            var typeTable = query.AddTable(WorkflowTypeObject);
            foreach (var field in WorkflowTypeFields)
            {
                query.AddField(typeTable.TableKey, field, null);
            }
            query.AddWhere(r => r.of[typeTable.TableKey, "RecId"] == (DataValue)wfTypeRecId, false);
            return query.Select(r => CreateWorkflowEntityFromRecord(r, typeTable)).FirstOrDefault();
        }

        /// <summary>
        /// Normalizes the stored object type to its '#' form. 'Incident' becomes 'Incident#',
        /// 'Module.Incident' becomes 'Module#Incident' (every dot is replaced), and a value already
        /// holding '#' is returned unchanged. A null or empty value is returned as read, including
        /// when no row matches.
        /// </summary>
        public static string GetWorkflowObjectType(string wfTypeRecId, IConnection connection)
        {
            var query = new Query { Connection = connection };
            query.AddTable(WorkflowTypeTableName);
            query.AddFields("ObjectType");
            query.AddWhere(r => r.tf["RecId"] == (DataValue)wfTypeRecId);
            string objectType = query.Select(r => r.tf["ObjectType"].FetchString()).FirstOrDefault();
            if (string.IsNullOrEmpty(objectType))
            {
                return objectType;
            }
            return objectType.Contains("#") ? objectType : objectType.Contains(".") ? objectType.Replace('.', '#') : objectType + "#";
        }

        /// <summary>
        /// Returns the type id linked to a definition, or null when no definition has that RecId.
        /// </summary>
        public static string getWorkflowTypeId(string wfDefRecId, ISessionContext context, IConnection connection)
        {
            var query = new Query { Connection = connection };
            query.AddTable(WorkflowDefinitionTableName);
            query.AddFields("WorkflowTypeLink_RecID");
            query.AddWhere(r => r.tf["RecId"] == (DataValue)wfDefRecId);
            return query.Select(r => r.tf["WorkflowTypeLink_RecID"].FetchString()).FirstOrDefault();
        }

        /// <summary>
        /// Highest major version among the type's non-deleted definitions, or 0 when it has none. A
        /// definition with a null MajorDefVersion counts as major 1 through CreateDefinitionBrief.
        /// </summary>
        public static short getMaxMajorDefVersion(string wfTypeRecId, ISessionContext context, IConnection connection)
        {
            return QueryDefinitions(wfTypeRecId, connection)
                .Select(d => d.majorVersion)
                .DefaultIfEmpty((short)0)
                .Max();
        }

        /// <summary>
        /// Major 0 is read as 1, matching the default CreateDefinitionBrief gives a null
        /// MajorDefVersion. For example, live definitions of major 1 with versions 3 and 5 give 5,
        /// and no definitions in that major give 0.
        /// </summary>
        public static int getMaxDefVersion(string wfTypeRecId, short majorVersion, ISessionContext context, IConnection connection)
        {
            short major = majorVersion == 0 ? (short)1 : majorVersion;
            return QueryDefinitions(wfTypeRecId, connection)
                .Where(d => d.majorVersion == major)
                .Select(d => (int)d.version)
                .DefaultIfEmpty(0)
                .Max();
        }

        public static Tuple<WorkflowBrief, WorkflowBrief> getActiveWorkflowTypeAndDefinition(string wfDefRecId, string wfTypeRecId,
            ISessionContext context, IConnection outerConnection)
        {
            // Uses the caller's connection when given one and otherwise opens its own. For a
            // borrowed connection the using receives null, which C# allows, so only a connection
            // opened here is disposed.
            var connection = outerConnection ?? new Connection(context);
            using (outerConnection == null ? connection : null)
            {
                // With only a definition id, the type id is first looked up from the definition
                // row.
                if (string.IsNullOrEmpty(wfTypeRecId) && !string.IsNullOrEmpty(wfDefRecId))
                {
                    wfTypeRecId = getWorkflowTypeId(wfDefRecId, context, connection);
                }

                // If the type id is still empty here, type is null and QueryDefinitions falls back
                // to finding the definition by its id.
                var type = getWorkflowType(wfTypeRecId, context, connection);
                var definitions = QueryDefinitions(wfTypeRecId, connection, wfDefRecId);
                // Without a definition id, the first active definition is picked in the order
                // QueryDefinitions returns rows. With one, the id is matched ignoring case. Either
                // branch may yield null.
                var definition = string.IsNullOrEmpty(wfDefRecId)
                    ? definitions.FirstOrDefault(d => d.IsActive)
                    : definitions.FirstOrDefault(d => string.Equals(d.strId, wfDefRecId, StringComparison.OrdinalIgnoreCase));

                // Copies the type's naming, category and description onto the definition so
                // callers get one object; when the type was not found those fields stay unset.
                if (definition != null && type != null)
                {
                    definition.strName = type.strName;
                    definition.strDisplayName = type.strDisplayName;
                    definition.strType = type.strType;
                    definition.category = type.category;
                    definition.strDescription = type.strDescription;
                }
                return Tuple.Create(type, definition);
            }
        }

        /// <summary>
        /// A null definition gives an empty list. Each quick-action id found in the definition's
        /// details and exception handling is looked up once. Ids with no stored action are skipped,
        /// and the rest carry their full definition serialized to JSON.
        /// </summary>
        public static List<QuickActionInfo> getQuickActionsForDefinition(WorkflowBrief wfbObj, ISessionContext context, IConnection connection)
        {
            var result = new List<QuickActionInfo>();
            if (wfbObj == null)
            {
                return result;
            }

            foreach (var qaId in getQuickActionsUsed(wfbObj.strDetails, wfbObj.exceptionHandling).Distinct())
            {
                var action = QuickActionStore.GetActionDefinition(qaId, context, connection);
                if (action == null)
                {
                    continue;
                }
                result.Add(new QuickActionInfo
                {
                    Id = qaId,
                    ObjectId = action.TableRef,
                    Name = action.Name,
                    Definition = JsonSerializer.Instance.Serialize(action),
                    ActionType = action.ActionType,
                    GroupName = action.GroupName
                });
            }
            return result;
        }

        /// <summary>
        /// Rejects a missing definition, or a lastModified that differs from the stored value,
        /// before any write, so a stale client cannot overwrite newer changes. The connection
        /// belongs to the caller and is not disposed here.
        /// </summary>
        public static updateWorkflowdefResponse updateWorkflowVersion(string wfDefRecId, string wfTypeRecId, bool markActive, bool markPublished,
            DateTime lastModified, ISessionContext context, IConnection connection)
        {
            var current = getWorkflowDefinition(wfDefRecId, wfTypeRecId, context, connection);
            if (current == null)
            {
                return new updateWorkflowdefResponse { ok = false, message = "Workflow definition missing", strTypeRecId = wfTypeRecId };
            }
            if (current.lastModifiedDateTime != lastModified)
            {
                return new updateWorkflowdefResponse { ok = false, message = "Data conflict please reload the page.", strTypeRecId = wfTypeRecId };
            }

            var transaction = connection.StartTransaction();
            // Activation first clears IsActive on every other definition of the type inside the
            // same transaction, so the chosen one ends as the type's only active definition. With
            // markActive false, the other definitions are left as they are.
            if (markActive)
            {
                var deactivate = new Update(WorkflowDefinitionTableName) { Connection = connection };
                deactivate.SetValue("IsActive", false);
                deactivate.AddWhere(r => r.tf["WorkflowTypeLink_RecID"] == (DataValue)wfTypeRecId && r.tf["RecId"] != (DataValue)wfDefRecId);
                deactivate.Execute();
            }

            var update = new Update(WorkflowDefinitionTableName) { Connection = connection };
            update.SetValue("IsActive", markActive);
            // Publishing is one-way: an already published definition stays published even when
            // markPublished is false.
            update.SetValue("IsPublished", markPublished || current.IsPublished);
            update.SetValue("LastModBy", context.LoginID());
            update.SetValue("LastModDateTime", DateTime.UtcNow);
            update.AddWhere(r => r.tf["RecId"] == (DataValue)wfDefRecId);
            update.Execute();
            transaction.Commit();

            // The definition is read back after the commit on the same connection, so data holds
            // the new flags and the LastModDateTime the client needs for its next concurrency
            // check.
            return new updateWorkflowdefResponse
            {
                ok = true,
                data = new List<WorkflowBrief> { getWorkflowDefinition(wfDefRecId, wfTypeRecId, context, connection) },
                strTypeRecId = wfTypeRecId
            };
        }

        /// <summary>
        /// A null or empty id gets a newly generated RecId; a caller-supplied id is inserted as is.
        /// </summary>
        public static updateWorkflowdefResponse createWorkflowType(string workflowName, string workflowDisplayName, string workflowDescription,
            string objectType, bool isInternal, ISessionContext context, IConnection connection, string id)
        {
            id = string.IsNullOrEmpty(id) ? ODB.NewGuid(context.ApplicationID()) : id;
            var insert = new Insert(WorkflowTypeTableName) { Connection = connection };
            insert.SetValue("RecId", id);
            insert.SetValue("Name", workflowName);
            insert.SetValue("DisplayName", workflowDisplayName);
            insert.SetValue("Description", workflowDescription);
            insert.SetValue("ObjectType", objectType);
            insert.SetValue("IsInternal", isInternal);
            insert.SetValue("CreatedBy", context.LoginID());
            insert.SetValue("CreatedDateTime", DateTime.UtcNow);
            insert.SetValue("LastModBy", context.LoginID());
            insert.SetValue("LastModDateTime", DateTime.UtcNow);
            // Any inserted row count other than one is reported as failure, and that response
            // carries no strTypeRecId.
            if (insert.Execute() != 1)
            {
                return new updateWorkflowdefResponse { ok = false, message = "Workflow type was not created" };
            }

            // The new type is re-read on the same connection; if it cannot be read back, the call
            // still reports ok with an empty data list.
            var type = getWorkflowType(id, context, connection);
            return new updateWorkflowdefResponse
            {
                ok = true,
                data = type == null ? new List<WorkflowBrief>() : new List<WorkflowBrief> { type },
                strTypeRecId = id
            };
        }

        /// <summary>
        /// Definitions come back unsorted. strTypeRecId on each is the id passed in, which is null
        /// or empty when the lookup went by definition id.
        /// </summary>
        private static List<WorkflowBrief> QueryDefinitions(string wfTypeRecId, IConnection connection, string wfDefRecId = null)
        {
            var query = new Query { Connection = connection };
            query.AddTable(WorkflowDefinitionTableName);
            query.AddFields(WorkflowDefinitionFields);
            if (string.IsNullOrEmpty(wfTypeRecId))
            {
                // a definition made without a type (BPE NewScenario) is found by its id
                query.AddWhere(r => r.tf["RecId"] == (DataValue)wfDefRecId);
            }
            else
            {
                query.AddWhere(r => r.tf["WorkflowTypeLink_RecID"] == (DataValue)wfTypeRecId);
            }
            // A null IsDeleted counts as live, the same as false; rows soft-deleted by
            // deleteWorkFlow or deleteWorkFlowVersion are excluded.
            query.AddWhere(r => r.tf["IsDeleted"] == (DataValue)false || r.tf["IsDeleted"] == null);
            var definitions = new List<WorkflowBrief>();
            foreach (Record record in query)
            {
                definitions.Add(CreateDefinitionBrief(record, wfTypeRecId));
            }
            return definitions;
        }

        /// <summary>
        /// Null columns get defaults: flags false, DefVersion 0, MajorDefVersion 1 and dates
        /// DateTime.MinValue. getMaxDefVersion mirrors the major default by reading major 0 as 1.
        /// </summary>
        private static WorkflowBrief CreateDefinitionBrief(Record record, string wfTypeRecId)
        {
            return new WorkflowBrief
            {
                strId = record.tf["RecId"].FetchString(),
                strTypeRecId = wfTypeRecId,
                IsActive = record.tf["IsActive"].FetchBool() ?? false,
                IsPublished = record.tf["IsPublished"].FetchBool() ?? false,
                version = (short)(record.tf["DefVersion"].FetchInt() ?? 0),
                majorVersion = record.tf["MajorDefVersion"].FetchShort() ?? 1,
                strDetails = record.tf["Details"].FetchString(),
                triggerDetails = record.tf["TriggerDetails"].FetchString(),
                exceptionHandling = record.tf["ExceptionHandling"].FetchString(),
                strCreatedBy = record.tf["CreatedBy"].FetchString(),
                createdDateTime = record.tf["CreatedDateTime"].FetchDateTime() ?? DateTime.MinValue,
                strLastModBy = record.tf["LastModBy"].FetchString(),
                lastModifiedDateTime = record.tf["LastModDateTime"].FetchDateTime() ?? DateTime.MinValue
            };
        }
    }
}
