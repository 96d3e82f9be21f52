using System.Web.Services;

namespace SaaS.WebUI.Services
{
    using System;
    using System.Linq;
    using Newtonsoft.Json;
    using HEAT.Cache;

    /// <summary>
    /// This webservice is called by ASPX code fron SessionData object to reset Cache data
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class CacheControl : AppWebService
    {
        public CacheControl() 
        {
        }

        public CacheControl(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
            
        }

        /// <summary>
        /// Call a command to reset the session cache object
        /// </summary>
        [WebMethod]
        public void ResetRuntimeCacheByRule(params string[] ruleDefintions) 
        {
            if (ruleDefintions == null || ruleDefintions.Length == 0)
            {
                return;
            }

            var rules = ruleDefintions.Where(rd => !String.IsNullOrWhiteSpace(rd))
                .Select(rd => JsonReadWrite.JsonSerializer.Instance.Deserialize<HeatCacheResetRule>(rd))
                .ToList();

            HeatCacheController.Cache.ResetCacheNoNotification(rules);

            var detacheReq = rules.FirstOrDefault(r => r.DbDetachRequired == true);
            if (detacheReq != null)
            {
                DataLayer.ODB.DetachDatabase(detacheReq.TenantId, detacheReq.SessionId);
            }
        }

        /// <summary>
        /// Call a command to reset the session cache object
        /// </summary>
        [WebMethod]
        public void ResetRuntimeCacheByKey(params string[] keys)
        {
            HeatCacheController.Cache.ResetCacheNoNotification(keys);
        }

        /// <summary>
        /// Read the current state of the runtime cache and send to requestor
        /// </summary>
        [WebMethod]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet=true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void GetRuntimeCache(string tenantId) 
        {
            this.Context.Response.Write(JsonConvert.SerializeObject(HeatCacheController.Cache.GetAllKeys().Where(k => k.StartsWith(tenantId, StringComparison.OrdinalIgnoreCase)).ToArray()));
        }
    }
}
