/*
 * Script-callable web service for maintaining the service request category tree, including each
 * category's translations. GetTree reads the categories with localization through
 * ServiceReqCategoryController. SetTree inserts the added categories, then updates the changed
 * ones, and replies with a fresh GetTree so the client sees the stored tree. GetSurveyFreq returns
 * a named global constant for the current session. ServiceCategory is the shape of one category as
 * sent by the client.
 */
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Mappers;
using HEAT.ServiceCatalog.Models;
using DataLayer;
using SaaS.Localization.Infrastructure.Controllers;
using SaaS.WebUI.Action;
using SaaS.WebUI.AppSetup.ServiceOffering.Repository;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;

namespace SaaS.WebUI.AppSetup.Services
{
    /// <summary>
    /// Summary description for ServiceRequest
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class ServiceRequest : AppWebService
    {
        /// <summary>
        /// SetTree passes this AspNetCore context to the controller. The parameterless constructor
        /// derives it from the current System.Web request.
        /// </summary>
        private Microsoft.AspNetCore.Http.HttpContext _httpContextCore;

        public ServiceRequest() : base() 
        {
            _httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
        }

        public ServiceRequest(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
            _httpContextCore = httpContext;
        }

        [WebMethod]
        public object GetTree()
        {
            List<scServiceReqCategory> scServiceReq_list =  ServiceReqCategoryController.GetCategoriesWithLocalization(SessionContext, new LocalizationBaseController());

            // result is the literal true, so a failure in the controller shows up as an exception
            // rather than as a false result.
            return new { result = true, categories = scServiceReq_list};
        }

        [WebMethod]
        public object SetTree(List<ServiceCategory> added, List<ServiceCategory> updated)
        {
            var localizationContoller = new LocalizationBaseController();
            // Adds are processed before updates, one controller call per item. A null list or an
            // exception stops the loop, and the remaining items are not processed.
            foreach (var service_Req_Cat in added)
            {
                // The literal parent id "root" marks a top-level category and is sent as a null
                // parent. Any other value is passed through as the parent id.
                if (service_Req_Cat.parentId == "root")
                {
                    ServiceReqCategoryController.InsertCategory(service_Req_Cat.strName, service_Req_Cat.strDescription, null, service_Req_Cat.dctTranslations, SessionContext, _httpContextCore, () => new ExecuteAction(), localizationContoller);
                }
                else
                {
                    ServiceReqCategoryController.InsertCategory(service_Req_Cat.strName, service_Req_Cat.strDescription, service_Req_Cat.parentId, service_Req_Cat.dctTranslations, SessionContext, _httpContextCore, () => new ExecuteAction(), localizationContoller);
                }

            }
            foreach (var service_Req_Cat in updated)
            {
                if (service_Req_Cat.parentId == "root")
                {
                    // UpdateCategory takes the parent after the translations, unlike
                    // InsertCategory, and strRecId selects the record to change.
                    ServiceReqCategoryController.UpdateCategory(service_Req_Cat.strRecId, service_Req_Cat.strName, service_Req_Cat.strDescription, service_Req_Cat.dctTranslations, null, SessionContext, _httpContextCore, () => new ExecuteAction(), localizationContoller);
                }
                else
                {
                    ServiceReqCategoryController.UpdateCategory(service_Req_Cat.strRecId, service_Req_Cat.strName, service_Req_Cat.strDescription, service_Req_Cat.dctTranslations, service_Req_Cat.parentId, SessionContext, _httpContextCore, () => new ExecuteAction(), localizationContoller);
                }

            }

            // Rereads the whole tree so the reply has the same shape as GetTree and reflects what
            // was stored.
            return GetTree();
        }

        [WebMethod]
        public GlobalConstant GetSurveyFreq(string name)
        {
            // Looks up the constant by name under the caller's SessionContext and returns it as
            // is.
            return GlobalConstants.getGlobalConstantByName(name,SessionContext,true);
        }
    }

    /// <summary>
    /// Its public fields are bound by name from the client's JSON, so renaming one changes the
    /// payload SetTree expects.
    /// </summary>
    public class ServiceCategory
    {
        public string strName;
        public string strDescription;
        public string parentId;
        public string strRecId;
        public DataLayer.TranslationTable dctTranslations;
    }
}
