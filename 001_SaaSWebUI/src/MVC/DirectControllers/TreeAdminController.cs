/*
 * Administers tree metadata records: it lists, reads, inserts, updates and deletes them, and turns
 * stored expression JSON into readable text. Reads go through Readonly and writes through
 * Writable, both using the SessionContext supplied by SessionDirectController. Tree definitions
 * come back as indented JSON with Microsoft-format UTC dates. The CRUD methods rewrap any
 * exception as a DirectException with the same message, while the expression-printing methods let
 * exceptions propagate as they are.
 */
using HEAT.WebUI.Security.Attributes;
using DataLayer.Expressions;
using static DataLayer.Meta;
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using HEAT.WebUI;

using System;
using System.Collections.Generic;
using Writable = MetaDataDefinition.Revisions.R1.Writable;

namespace SaaS.WebUI.MVC.DirectControllers
{
    public partial class TreeAdminController : SessionDirectController
    {
        public TreeAdminController(ISimpleSessionService session)
                : base(session)
        {
        }

        /// <summary>
        /// Shape returned by insert and update: the record's id and name plus its full definition
        /// as indented JSON text.
        /// </summary>
        public class TreeListItem
        {
            public string Id;
            public string Name;
            public string Definition;
        }

        public DirectResult GetTreeMetaList()
        {
            try
            {
                var sessionContext = this.SessionContext;
                var list = GetTreeMetaList(null, sessionContext);
                return Json(list);
            }
            catch (Exception ex)
            {
                throw new DirectException(ex.Message, ex);
            }
        }

        public DirectResult GetTreeMeta(string id)
        {
            try
            {
                var meta = Readonly.Get<ITreeMetaData>(id, SessionContext);

                // The definition is sent as a JSON string inside ReturnData, not as a nested
                // object.
                return Json(new { ReturnData = GetIndentedJson(meta) });
            }
            catch (Exception ex)
            {
                throw new DirectException(ex.Message, ex);
            }
        }

        public DirectResult InsertTreeMeta(string treeMetaJson)
        {
            try
            {
                var treeMeta = JsonObject.JsonToObject<TreeMetaData>(treeMetaJson);
                // Always assigns a fresh id from ODB.NewGuid for the session's application, so any
                // Id present in the incoming JSON is discarded.
                treeMeta.Id = global::DataLayer.ODB.NewGuid(SessionContext.ApplicationID());
                var newMeta = Writable.Insert(treeMeta, SessionContext);
                return Json(new TreeListItem { Id = newMeta.Id, Name = newMeta.Name, Definition = GetIndentedJson(newMeta) });
            }
            catch (Exception ex)
            {
                throw new DirectException(ex.Message, ex);
            }
        }


        /// <summary>
        /// Uses the JsonReadWriteContractResolver and converts dates to UTC in the Microsoft form,
        /// such as "\/Date(1234567890000)\/".
        /// </summary>
        private static string GetIndentedJson(ITreeMetaData newMeta)
        {

            JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;
			settings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
            settings.ContractResolver = new JsonReadWriteContractResolver();
            settings.Formatting = Newtonsoft.Json.Formatting.Indented;

            return JsonConvert.SerializeObject(newMeta, settings);
        }

        public DirectResult UpdateTreeMeta(string treeMetaJson)
        {
            try
            {
                var treeMeta = JsonObject.JsonToObject<TreeMetaData>(treeMetaJson);
                // Whatever LastModified value the client sent is replaced with DateTime.MinValue
                // before the update.
                treeMeta.LastModified = DateTime.MinValue;
                var newMeta = Writable.Update(treeMeta, SessionContext);
                return Json(new TreeListItem { Id = newMeta.Id, Name = newMeta.Name, Definition = GetIndentedJson(newMeta) });
            }
            catch (Exception ex)
            {
                throw new DirectException(ex.Message, ex);
            }
        }

        public DirectResult DeleteTreeMeta(string id)
        {
            try
            {
                Writable.Delete<TreeMetaData>(id, SessionContext);
                // Returns an empty object on success.
                return Json(new object());
            }
            catch (Exception ex)
            {
                throw new DirectException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Each element is one expression in JSON; null or empty elements produce null entries, so
        /// output positions stay aligned with the input.
        /// </summary>
        public DirectResult ExpressionListToString(string[] expressionListJson)
        {
            var list = new List<String>();
            foreach (var item in expressionListJson)
            {
                var printed = GetPrintedExpression(item);
                list.Add(printed);
            }
            return Json(list);
        }

        public DirectResult NodeExpressionsToString(string[] nodeExpressionMapJson)
        {
            // Each element is parsed as a NodeExpressionMap and copied with every expression
            // replaced by its printed text; FetchFields keys are kept. A null FetchFields makes
            // the inner loop throw.
            var nodeExMapList = new List<NodeExpressionMap>(nodeExpressionMapJson.Length);
            foreach (var item in nodeExpressionMapJson)
            {
                var old = JsonObject.JsonToObject<NodeExpressionMap>(item);
                var newItem = new NodeExpressionMap();
                newItem.DisplayName = GetPrintedExpression(old.DisplayName);
                newItem.FilterExpression = GetPrintedExpression(old.FilterExpression);
                newItem.ShouldApplyContainer = GetPrintedExpression(old.ShouldApplyContainer);
                newItem.Aggregate_Function = GetPrintedExpression(old.Aggregate_Function);
                newItem.FetchFields = new Dictionary<string, string>();
                foreach (var field in old.FetchFields)
                {
                    newItem.FetchFields.Add(field.Key, GetPrintedExpression(field.Value));
                }
                nodeExMapList.Add(newItem);
            }
            return Json(nodeExMapList);
        }

        /// <summary>
        /// Returns null for null or empty input; otherwise deserializes the JSON into
        /// ExpressionMetaData and prints it with ExpressionPrinter.
        /// </summary>
        private static string GetPrintedExpression(string exprJson)
        {
            string printed = null;
            if (!string.IsNullOrEmpty(exprJson))
            {
                printed = ExpressionPrinter.ExpressionToString(JsonObject.JsonToObject<ExpressionMetaData>(exprJson));
            }
            return printed;
        }

        /// <summary>
        /// Serves both as the parsed input and as the output shape, holding expression JSON on
        /// input and printed text on output.
        /// </summary>
        class NodeExpressionMap
        {
            public string DisplayName;
            public Dictionary<string, string> FetchFields;
            public string FilterExpression;
            public string ShouldApplyContainer;
            public string Aggregate_Function;
        }
    }
}
