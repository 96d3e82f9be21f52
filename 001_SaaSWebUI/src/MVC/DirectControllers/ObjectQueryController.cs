/*
 * Runs client object queries with paging on the "ObjectWorkspace" Ext Direct API through an
 * injected IClientObjectQuery, and omits the metadata when the client already holds an identical
 * copy.
 */
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using HEAT.WebUI;
using HEAT.WebUI.ClientObjectQuery;
using Newtonsoft.Json;

namespace SaaS.WebUI.MVC.DirectControllers
{
    [DirectApi("ObjectWorkspace")]
    public class ObjectQueryController : DirectController
    {
        private readonly IClientObjectQuery queryRunner;

        public ObjectQueryController(IClientObjectQuery clientObjectQuery)
        {
            this.queryRunner = clientObjectQuery;
        }

        #region Direct methods

        public DirectResult RunQuery(Query query, int hash, int start, int limit)
        {
            Response response = queryRunner.Run(query, start, limit);
            // For example, if the client sends hash 1234 and the fresh metadata also hashes to
            // 1234, Metadata is nulled so only the data goes back; any other hash returns both.
            if (response.Metadata.Hash == hash)
            {
                response.Metadata = null;
            }
            return Json(response);            
        }

        #endregion
    }
}
