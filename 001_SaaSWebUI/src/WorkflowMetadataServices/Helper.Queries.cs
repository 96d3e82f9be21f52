/*
 * Builds DataLayer Query objects over workflow definitions (alias "def") and workflow types (alias
 * "type"), alone or joined on the definition's type link. Each query builder starts from one of
 * three private bases (definition only, type only, or definition joined to type) and adds at most
 * one where clause. Every selected field is prefixed with its alias, so records are read as
 * r.tf["def.RecId"] or r.tf["type.Name"]. One method differs: it queries fulfillment plans and
 * returns the distinct workflow ids at once.
 */
using System;
using System.Linq;
using DataLayer;
using MetaDataDefinition;

namespace SaaS.WebUI.WorkflowMetadataServices
{
    public partial class Helper
    {
        /// <summary>
        /// Table aliases; every field name built here is the alias, a dot and the column.
        /// </summary>
        private const string DefAlias = "def";
        private const string TypeAlias = "type";
        /// <summary>
        /// Fulfillment plan table and its fields, used only by
        /// GetRequestOfferingWorkflowDefinitionIds.
        /// </summary>
        private const string FulfillmentPlanTable = "ServiceReqFulfillmentPlan";
        private const string FulfillmentPlanTypeField = "ServiceReqFulfillmentPlanType";
        private const string FulfillmentPlanWorkflowField = "WorkflowId";

        /// <summary>
        /// Columns read for each definition, selected as "def.&lt;field&gt;"; TYPELINKRECID is the
        /// column the join matches against the type's RecId.
        /// </summary>
        private static readonly string[] DefinitionFields =
        {
            WorkFlowMetaData.RECID, ISPUBLISHED, ISACTIVE, ISDELETED, MAJDEFVER, DEFVER, TRIGDETAILS, EXHANDLE, DETAILS, TYPELINKRECID
        };

        /// <summary>
        /// Columns read for each type, selected as "type.&lt;field&gt;"; the joined query adds
        /// these after the definition columns.
        /// </summary>
        private static readonly string[] TypeFields =
        {
            WorkFlowMetaData.RECID, NAME, DISPLAYNAME, OBJECTTYPE, CATEGORY, ISINTERNAL, DESC
        };

        /// <summary>
        /// All workflow definitions joined with their workflow type (fields "def.*" and "type.*").
        /// </summary>
        public static Query CreateWorkflowQuery(IConnection connection)
        {
            return CreateJoinedQuery(connection);
        }

        /// <summary>
        /// One definition by RecId, with its type columns when a type matches.
        /// </summary>
        public static Query CreateWorkflowQueryById(IConnection connection, string defRecId)
        {
            Query query = CreateJoinedQuery(connection, QueryJoinKind.Left); // a definition made without a type (BPE NewScenario) too
            query.AddWhere(r => r.tf[DefAlias + "." + WorkFlowMetaData.RECID] == defRecId);
            return query;
        }

        /// <summary>
        /// Definitions whose type link equals typeRecId, without type columns.
        /// </summary>
        public static Query CreateWorkflowDefinitionQuery(IConnection connection, string typeRecId)
        {
            Query query = CreateDefinitionQuery(connection);
            query.AddWhere(r => r.tf[DefAlias + "." + TYPELINKRECID] == typeRecId);
            return query;
        }

        /// <summary>
        /// One definition by RecId over the definition table alone, so it is found whether or not
        /// its type link resolves.
        /// </summary>
        public static Query CreateWorkflowQueryDefinitionById(IConnection connection, string defRecId)
        {
            Query query = CreateDefinitionQuery(connection);
            query.AddWhere(r => r.tf[DefAlias + "." + WorkFlowMetaData.RECID] == defRecId);
            return query;
        }

        public static Query CreateWorkflowQueryTypeById(IConnection connection, DataValue typeRecId)
        {
            // A null typeRecId is passed on as a null string rather than dereferenced.
            string recId = typeRecId == null ? null : typeRecId.GetString();
            Query query = CreateTypeQuery(connection);
            query.AddWhere(r => r.tf[TypeAlias + "." + WorkFlowMetaData.RECID] == recId);
            return query;
        }

        /// <summary>
        /// Types whose object type equals objectType, without definition columns.
        /// </summary>
        public static Query CreateWorkflowTypeQuery(IConnection connection, string objectType)
        {
            Query query = CreateTypeQuery(connection);
            query.AddWhere(r => r.tf[TypeAlias + "." + OBJECTTYPE] == objectType);
            return query;
        }

        /// <summary>
        /// Runs the type check over the inner-joined query, so only types with at least one
        /// definition can match, and one row comes back per definition.
        /// </summary>
        public static Query CreateWorkflowTypeExistQuery(IConnection connection, string name, string objectType, string orgTypeRecId)
        {
            return CreateTypeExistQuery(CreateJoinedQuery(connection), name, objectType, orgTypeRecId);
        }

        /// <summary>
        /// Same check over the type table alone, so a type without definitions is found too and
        /// each type gives one row.
        /// </summary>
        public static Query CreateWorkflowTypeExistQueryOverload(IConnection connection, string name, string objectType, string orgTypeRecId)
        {
            return CreateTypeExistQuery(CreateTypeQuery(connection), name, objectType, orgTypeRecId);
        }

        /// <summary>
        /// The workflow definitions started by request offering fulfillment plans.
        /// </summary>
        public static string[] GetRequestOfferingWorkflowDefinitionIds(IConnection connection)
        {
            // Queries fulfillment plans directly, not through the def/type bases, and runs the
            // query here.
            Query query = new Query();
            query.Connection = connection;
            query.AddTable(new Query.Table(FulfillmentPlanTable, "plan"));
            query.AddField("plan." + FulfillmentPlanWorkflowField);
            // Only plans whose type field equals WORKFLOW contribute.
            query.AddWhere(r => r.tf["plan." + FulfillmentPlanTypeField] == WORKFLOW);
            // Empty ids are dropped and ids differing only in case collapse, keeping the first
            // spelling; e.g. "A1", "a1", "" give ["A1"].
            return query
                .Select(r => r.tf["plan." + FulfillmentPlanWorkflowField].GetString())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Adds a single where clause to the given query and returns the same instance.
        /// </summary>
        private static Query CreateTypeExistQuery(Query query, string name, string objectType, string orgTypeRecId)
        {
            // Without an original type id, a row matches only when a type with the same name and
            // object type exists.
            if (string.IsNullOrEmpty(orgTypeRecId))
            {
                query.AddWhere(r => r.tf[TypeAlias + "." + NAME] == name && r.tf[TypeAlias + "." + OBJECTTYPE] == objectType);
            }
            else
            {
                // With one, a row also matches on that RecId, so the type being edited comes back
                // alongside any other type already using the name and object type.
                query.AddWhere(r => r.tf[TypeAlias + "." + WorkFlowMetaData.RECID] == orgTypeRecId
                    || (r.tf[TypeAlias + "." + NAME] == name && r.tf[TypeAlias + "." + OBJECTTYPE] == objectType));
            }
            return query;
        }

        /// <summary>
        /// Definition base plus a join to the type table. The join is inner by default, so
        /// definitions without a matching type drop out.
        /// </summary>
        private static Query CreateJoinedQuery(IConnection connection, QueryJoinKind joinKind = QueryJoinKind.Inner)
        {
            Query query = CreateDefinitionQuery(connection);
            // Join key: the definition's type link equals the type's RecId.
            query.AddJoin(DefAlias, new Query.Table(Vocabulary.WORKFLOWTYPE, TypeAlias), joinKind,
                r => r.tf[DefAlias + "." + TYPELINKRECID] == r.tf[TypeAlias + "." + WorkFlowMetaData.RECID]);
            query.AddFields(TypeFields.Select(f => TypeAlias + "." + f).ToArray());
            return query;
        }

        /// <summary>
        /// Base over the definition table only, selecting DefinitionFields under "def.".
        /// </summary>
        private static Query CreateDefinitionQuery(IConnection connection)
        {
            Query query = new Query();
            query.Connection = connection;
            query.AddTable(new Query.Table(Vocabulary.WORKFLOWDEFINITION, DefAlias));
            query.AddFields(DefinitionFields.Select(f => DefAlias + "." + f).ToArray());
            return query;
        }

        /// <summary>
        /// Base over the type table only, selecting TypeFields under "type.".
        /// </summary>
        private static Query CreateTypeQuery(IConnection connection)
        {
            Query query = new Query();
            query.Connection = connection;
            query.AddTable(new Query.Table(Vocabulary.WORKFLOWTYPE, TypeAlias));
            query.AddFields(TypeFields.Select(f => TypeAlias + "." + f).ToArray());
            return query;
        }
    }
}
