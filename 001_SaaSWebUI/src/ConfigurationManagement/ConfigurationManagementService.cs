/*
 * Script-callable web service that exposes configuration management actions to the browser. Each
 * method passes the request's session context to CMController, CMHelper or a new BSLDefController
 * and returns the result. No state is kept between calls, because every request gets its own
 * controller.
 */
namespace SaaS.WebUI.ConfigurationManagement
{
    using System.Collections.Generic;
    using System.Web.Services;

    using SaaS.WebUI.Dashboard;
    using SaaS.WebUI.Services;

    using DataLayer;

    using HEAT.ServiceHelpers.ConfigurationManagement;
    using Microsoft.AspNetCore.Http;

    [System.Web.Script.Services.ScriptService]
    public class ConfigurationManagementService : AppWebService
    {
        public ConfigurationManagementService() { }

        public ConfigurationManagementService(HttpContext httpContext) : base(httpContext) { }

        [WebMethod]
        public GenericResult GetBaseline(string mainObjectType, string mainObjectId, string relation)
        {
            return CMController.GetBaseline(mainObjectType, mainObjectId, relation, this.SessionContext);
        }

        [WebMethod(Description = "Return list of variance CI")]
        public GenericResult GetVarianceList(string DisplayField)
        {
            // Wraps the command list as the single data element of a success result.
            CommandList data = CMController.GetVaianceList(DisplayField, this.SessionContext);
            return new GenericResult { Code = 0, Data = new object[] {  data } };
        }

        [WebMethod]
        public GenericResult GetBaseLineComparision(string FromId, string ToId, string ObjectId, string ObjectRef, bool isBaselineRequested)
        {
            // Routing: baseline info when requested; variance of FromId for the object when ToId
            // is empty; otherwise a comparison of two baselines. A null ToId is not equal to
            // string.Empty, so it goes to comparison.
            if (isBaselineRequested)
            {
                return CMController.GetBaselineInfo(FromId, ObjectId, ObjectRef, this.SessionContext);
            }
            else
            {
                if (ToId == string.Empty)
                {
                    return CMHelper.GetVariance(FromId, ObjectId, ObjectRef, SessionContext);
                }
                else
                {
                    return CMController.GetBaselineComparison(FromId, ToId, ObjectId, ObjectRef, this.SessionContext);
                }
                
            }
        }

        [WebMethod]
        public List<BSLItemDef> GetObjectListInChangeControl()
        {
            // The order matters: load metadata, then reconcile the change-control list, then read
            // the result.
            BSLDefController bSLDefController = new BSLDefController();
            bSLDefController.LoadBSLMetaData(this.SessionContext);
            bSLDefController.UpdateChangeControlObjectList(this.SessionContext);            
            return bSLDefController.GetBSLItemDefs();
        }

        [WebMethod]
        public GenericResult GetObjectFieldList(BSLItemDef BslItem, List<BSLItemDef> items)
        {
            // The client sends back the item list it received, because this new controller starts
            // empty and GetObjectFieldList resolves relationships against that list.
            BSLDefController bSLDefController = new BSLDefController();
            return bSLDefController.GetObjectFieldList(BslItem, items, this.SessionContext);
        }

        [WebMethod]
        public GenericResult SaveBSLConfiguraion(BSLItemDef item, List<BSLFieldDef> fields, List<BSLRelationshipDef> relations)
        {
            BSLDefController bSLDefController = new BSLDefController();
            return bSLDefController.SaveBslDefinition(item, fields, relations, this.SessionContext);
        }
    }
}
