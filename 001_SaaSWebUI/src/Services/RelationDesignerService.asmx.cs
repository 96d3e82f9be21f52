/*
 * Exposes relationship-designer operations as session-enabled web methods that script callers can
 * reach. Each method calls SessionAssert and then AdminRightsAssert before doing any work, and
 * only then builds a controller. That controller is bound to the inherited SessionContext and
 * receives the call. The class keeps no fields of its own, so the session context is the only
 * state shared between calls. SaveRelation is the one method that changes its input: it parses the
 * condition before handing over.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.Script.Services;
using System.Web.Services;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.Escalation.src.controllers;
using SaaS.WebUI.RelationDesigner.src;
using SaaS.WebUI.RelationDesigner.src.entities;

namespace SaaS.WebUI.Services
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class RelationDesignerService : AdminUiWebService
    {
        public RelationDesignerService()
        {
        }

        /// <summary>
        /// Passes the given HttpContext to the base class, while the parameterless constructor
        /// leaves setup to the base class's default.
        /// </summary>
        public RelationDesignerService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        [WebMethod(Description = "Return list of relationships", EnableSession = true)]
        public RelationDesignerData GetRelationDesignerData(
            String tableRef
            )
        {
            SessionAssert();
            AdminRightsAssert();


            // A new controller is built on every call from SessionContext, so no controller state
            // carries over between requests.
            var controller = new RelationDesignerController(SessionContext);

            return controller.GetRelationDesignerData(tableRef);
        }

        [WebMethod(Description = "Return list of relationships", EnableSession = true)]
        public List<RelationGridEntity> GetRelationships(
            String tableRef
            )
        {
            SessionAssert();
            AdminRightsAssert();


            var controller = new RelationDesignerController(SessionContext);

            return controller.GetRelationships(tableRef);
        }

        [WebMethod(Description = "Return a relationship and other required for editing data", EnableSession = true)]
        public RelationEditorData GetRelationEditorData(
            String tableRef,
            String key
        )
        {
            SessionAssert();
            AdminRightsAssert();


            var controller = new RelationDesignerController(SessionContext);

            return controller.GetRelationEditorData(tableRef, key);
        }


        [WebMethod(Description = "Delete relationship by name", EnableSession = true)]
        public void DeleteRelationship(
            String tableRef,
            String key
        )
        {
            SessionAssert();
            AdminRightsAssert();

            var controller = new RelationDesignerController(SessionContext);
            controller.DeleteRelationship(tableRef, key);
        }

        [WebMethod(Description = "Add/Edit relationship", EnableSession = true)]
        public UpdateDefResponse SaveRelation(string tableRef, string foreignRef, string key, RelationshipMetaData relation, string condition, DateTime primaryLastModified, DateTime foreignLastModified)
        {
            SessionAssert();
            AdminRightsAssert();

            // A null or empty condition skips parsing, so relation.Condition keeps whatever value
            // the client sent.
            if (!string.IsNullOrEmpty(condition))
            {
                // The condition is parsed against tableRef, the primary table, not foreignRef, and
                // the parsed Expression then replaces relation.Condition before the save.
                var parseExpressionResult = ExpressionController.ParseExpression(new ExpressionData() { Expression = condition, TableRef = tableRef }, SessionContext);

                relation.Condition = parseExpressionResult.Expression;
            }

            var controller = new RelationDesignerController(SessionContext);
            // Both last-modified timestamps are passed to the controller unchanged, and any
            // comparison of them happens there.
            return controller.SaveRelation(tableRef, foreignRef, key, relation, primaryLastModified, foreignLastModified);
        }

        [WebMethod(Description = "Returns table fields", EnableSession = true)]
        public List<Array> GetTableFields(
            String tableRef
        )
        {
            SessionAssert();
            AdminRightsAssert();

            // Field lists come from EscalationController instead of the relationship-designer
            // controller, returned as a list of arrays.
            var controller = new EscalationController(SessionContext);
            return controller.GetTableFieldsArray(tableRef);

        }
    }
}
