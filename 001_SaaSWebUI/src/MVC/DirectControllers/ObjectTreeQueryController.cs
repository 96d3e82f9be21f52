/*
 * Returns the nodes of a tree level. It deserializes the tree container definition the client
 * sends as JSON and passes it, with the node id and field values, to an injected
 * IClientObjectTreeQuery. The id "__Sencha_Root_Id__" is turned into null before the query runs.
 */
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using HEAT.WebUI.TreeQuery;
using JsonReadWrite;
using Newtonsoft.Json;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Exceptions;
using System.Collections.Generic;
using HEAT.WebUI;

namespace SaaS.WebUI.MVC.DirectControllers
{
    public class ObjectTreeQueryController: DirectController
    {
        private readonly IClientObjectTreeQuery queryRunner;

        public ObjectTreeQueryController(IClientObjectTreeQuery clientObjectQuery)
        {
            this.queryRunner = clientObjectQuery;
        }

        #region Direct methods

        public DirectResult GetTreeData(string id, Dictionary<string, object> fieldValues, string treeNodeContainerJson)
        {
            try
            {
                // Deserializes into the concrete TreeContainer class, then uses it through
                // ITreeContainer.
                var container = (ITreeContainer)JsonObject.JsonToObject(typeof(TreeContainer), treeNodeContainerJson);
                var response = this.queryRunner.GetTreeData(id == "__Sencha_Root_Id__" ? null : id, fieldValues, container);
                return Json(response);
            }
            catch (ExceptionBase ex)
            {
                throw new DirectException(ex.Message, ex );
            }
        }

        #endregion
    }
}
