using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.Script.Services;

using SaaS.WebUI.src;
using JSObject = System.Collections.Generic.Dictionary<string, object>;
using SaaS.WebUI.ModelSerializer;
using SaaS.WebUI.ObjectWorkspace;
using Dapper;
using DataLayer;
using ODBC;
using DataLayer.MetadataServices;
using SaaS.WebUI.Metadata;




namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Block for CostController that contains implementation for 
    /// creating cost history for BOs
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ScriptService]
    public class CostService : AppWebService
    {
        public CostService() : base() { }

        public CostService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

     

        /// <summary>
        /// WebMethod to insert group objects accumulated cost into backed cost history table
        /// </summary>
        [WebMethod]
        public void RunCostHistory(string objectRef, bool isGroupObject)
        {
            SessionAssert(500); // sessions related expired or lost errors.
            string relName = "CINamedRelChild";
            string relTypeId = null;
            if(!objectRef.Contains("#"))
            {
                objectRef = (objectRef + "#");
            }
            CostController.CreateCostLineItems(objectRef,relTypeId,relName,this.SessionContext);
        }

        
    }
}
