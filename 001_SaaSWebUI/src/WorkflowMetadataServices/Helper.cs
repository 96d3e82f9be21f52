/*
 * Builds DataLayer queries over the workflow type and workflow definition tables and links the two
 * through the definition's category link. Nothing runs in CreateWorkflowTypeQuery; it only returns
 * a query. GetRequestOfferingQAIds chains three lookups: GetRequestOfferingWorkflowDefinitionIds
 * feeds GetRequestOfferingWorkflowTypeIds, whose type ids then select definitions whose Details
 * and ExceptionHandling hold quick action ids. Each step returns its empty input as soon as the
 * previous step finds nothing, so no query runs with an empty IN list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DataLayer;
using System.Linq.Expressions;
using Newtonsoft.Json;
using System.Web;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.WorkflowMetadataServices
{
    /// <summary>
    /// The helper class for the collective workflow and type query space.
    /// This defines the correct querying syntax for both types and process in order to match them up (type recid - workflow_type_recid)
    /// </summary>
    public partial class Helper
    {
        public const string WORKFLOW = "Workflow";
        public const string TYPEID = "TypeRecId";
        public const string NAME = "Name";
        public const string DISPLAYNAME = "DisplayName";
        public const string OBJECTTYPE = "ObjectType";
        public const string CATEGORY = "Category";
        public const string ISINTERNAL = "IsInternal";
        public const string TYPECREATEDBY = "TypeCreatedBy";
        public const string TYPECREATEDDT = "TypeCreatedDateTime";
        public const string TYPELASTMODBY = "TypeLastModBy";
        public const string TYPELASTMODDT = "TypeLastModDateTime";
        public const string FRSID = "FRS_ID";
        public const string DEFID = "DefRecId";
        public const string ISPUBLISHED = "IsPublished";
        public const string ISACTIVE = "IsActive";
        public const string ISDELETED = "IsDeleted";
        public const string DESC = "Description";
        public const string MAJDEFVER = "MajorDefVersion";
        public const string DEFVER = "DefVersion";
        public const string TRIGDETAILS = "TriggerDetails";
        public const string EXHANDLE = "ExceptionHandling";
        public const string DETAILS = "Details";
        public const string TYPELINKRECID = "WorkflowTypeLink_RecID";
        public const string TYPELINKCAT = "WorkflowTypeLink_Category";
        public const string DEFCREATEDBY = "DefCreatedBy";
        public const string DEFCREATEDDT = "DefCreatedDateTime";
        public const string DEFLASTMODBY = "DefLastModBy";
        public const string DEFLASTMODDT = "DefLastModDateTime";

        /// <summary>
        /// When searching workflow metadata it should default to only showing those workflow with a matching type of Request offering
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static Query CreateWorkflowTypeQuery(IConnection connection)
        {
            // Builds a query on the workflow type table aliased "type". It selects the id and
            // audit fields, then the name, display name, object type, category, internal flag and
            // description, ordered by object type. Nothing is executed here: the query adds no
            // WHERE condition and runs only when it is enumerated.
            Query query = new Query();
            query.Connection = connection;
            query.AddTable(new Query.Table(DataLayer.Vocabulary.WORKFLOWTYPE, "type"));
            query.AddFields(new string[]
            {
                    "type." + DataLayer.WorkFlowMetaData.FRSOBJECTTYPEID
                ,"type." + DataLayer.WorkFlowMetaData.CREATEDBY
                ,"type." + DataLayer.WorkFlowMetaData.CREATEDDATETIME
                ,"type." + DataLayer.WorkFlowMetaData.LASTMODBY
                ,"type." + DataLayer.WorkFlowMetaData.LASTMODDATETIME
            });
            query.AddFields(new string[]
            {
                    "type." + DataLayer.WorkFlowMetaData.OBJECTNAME
                ,"type." + DataLayer.WorkFlowMetaData.DISPLAYNAME
                ,"type." + DataLayer.WorkFlowMetaData.OBJECTTYPE
                ,"type." + DataLayer.WorkFlowMetaData.CATEGORY
                ,"type." + DataLayer.WorkFlowMetaData.ISINTERNAL
                ,"type." + DataLayer.WorkFlowMetaData.DESCRIPTION
            });
            query.AddOrderBy(r => r.tf["type." + DataLayer.WorkFlowMetaData.OBJECTTYPE]);
            return query;
        }
        

        /// <summary>
        /// This retrieves a string array of quick actions executed in the workflow (from Details & Exception Handling)
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static string[] GetRequestOfferingQAIds(IConnection connection)
        {
            string[] workflowTypeIds = GetRequestOfferingWorkflowTypeIds(connection);
            // An empty type id array is returned as is, so no quick action query runs.
            if (workflowTypeIds.Length == 0) {
                return workflowTypeIds;
            }

            Query query = new Query();
            query.Connection = connection;
            query.AddTable(new Query.Table(DataLayer.Vocabulary.WORKFLOWDEFINITION, "def"));
            query.AddFields(new string[]
            {
                    ("def.Details")
                    ,("def.ExceptionHandling")
            });

            // Selects the definitions whose type link is one of the type ids found above.
            query.AddWhere(r => SQLFunctions.In(r.tf["def.WorkflowTypeLink_RecID"], workflowTypeIds));
            // Ids are compared case-insensitively, so two ids that differ only in case are kept
            // once.
            HashSet<string> groupOfQuickActionIds = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (Record record in query)
            {
                string dependentQuickActions = record.tf["def.Details"].GetString();
                string exceptionErrorQuickAction = record.tf["def.ExceptionHandling"].GetString();
                // Each record's Details and ExceptionHandling strings are handed to
                // WorkflowController.getQuickActionsUsed, which returns the quick action ids they
                // reference.
                var quickActionsUsed = WorkflowController.getQuickActionsUsed(dependentQuickActions, exceptionErrorQuickAction);
                foreach (string quickActionId in quickActionsUsed)
                {
                    if (!groupOfQuickActionIds.Contains(quickActionId))
                    {
                        groupOfQuickActionIds.Add(quickActionId);
                    }
                }

            }
            // A HashSet has no defined order, so the order of the returned ids is not specified.
            return groupOfQuickActionIds.ToArray();
        }


        /// <summary>
        /// Helper method to easily retrieve the types of RO workflow definitions
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static string[] GetRequestOfferingWorkflowTypeIds(IConnection connection)
        {
            string[] workflowDefinitionIds = GetRequestOfferingWorkflowDefinitionIds(connection);
            if (workflowDefinitionIds.Length == 0)
            {
                return workflowDefinitionIds;
            }
            Query query = new Query();
            query.Connection = connection;
            query.AddTable(new Query.Table(DataLayer.Vocabulary.WORKFLOWDEFINITION, "def"));
            query.AddField("def." + DataLayer.WorkFlowMetaData.CATEGORYLINK);
            // Filters by record id, keeping only the definitions returned by
            // GetRequestOfferingWorkflowDefinitionIds.
            query.AddWhere(r => SQLFunctions.In(r.tf["def." + DataLayer.WorkFlowMetaData.RECID], workflowDefinitionIds));
            // Enumerating the query runs it and gives one category link string per matching
            // definition, with no duplicates removed.
            return query.Select(r => r.tf["def." + DataLayer.WorkFlowMetaData.CATEGORYLINK].GetString()).ToArray();
        }
    }
}
