/*
 * Serves grid setup through script-callable web methods: business objects, saved searches, the
 * grids of an object, a grid definition by name, fields, and paged saved-search results. Each
 * method runs SessionAssert(500) and then delegates to CommandListController or SearchController
 * with the session context; the class holds no state itself. GetBusinessObjects,
 * GetSavedSearchList and GetSearchableFields make the same calls as their CommandList
 * counterparts.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Collections;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DataLayer;
using DataLayer.BusinessObjectActions;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition;
using SaaS.WebUI.Services;


namespace SaaS.WebUI.Dashboard.services
{
    [System.Web.Script.Services.ScriptService]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class SpecialGrid : AppWebService
    {
        public SpecialGrid()
        {
        }
        public SpecialGrid(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {

        }

        [WebMethod(Description = "Return list of business objects")]
        public List<string[]> GetBusinessObjects()
        {
            this.SessionAssert(500);
            return CommandListController.GetBusinessObjects((ISessionContext)SessionContext);
        }

      

        [WebMethod(Description = "Return simplified list of saved searches")]
        public SearchList GetSavedSearchList(string objectId)
        {
            this.SessionAssert(500);
            return SearchController.GetSearchList(objectId, SessionContext, SessionContext.LoginID());
        }

        [WebMethod(Description = "Return list of grid name/definition by business object")]
        public List<string[]> GetGridsByBusinessObject(string objectId)
        {
            this.SessionAssert(500);
            // The controller builds one string array per grid of objectId.
            return CommandListController.GetGridsByBusinessObject(SessionContext, objectId);
        }

        [WebMethod(Description = "Return grid definition by business object and grid name")]
        public string GetGridDefinition(string objectId, string gridName)
        {
            this.SessionAssert(500);
            // The definition comes back as a single string, found by object id and grid name
            // together.
            return CommandListController.GetGridDefinition(SessionContext, objectId, gridName);
        }

        [WebMethod(Description = "Return list of searchable fields")]
        public List<Array> GetSearchableFields(string objectId)
        {
            this.SessionAssert(500);
            return SearchController.GetSearchableFields(objectId, SessionContext);
        }

        [WebMethod(Description = "Return list of searchable fields")]
        public System.Collections.IEnumerable GetFields(string objectId)
        {
            this.SessionAssert(500);
            // Goes to CommandListController rather than SearchController, unlike
            // GetSearchableFields, and returns a non-generic IEnumerable, so the element type is
            // whatever the controller yields.
            return CommandListController.GetFields(objectId, SessionContext);
        }

        [WebMethod(Description = "Return saved search result")]
        public GenericResult RunSavedSearch(string objectId, string searchId, List<string> fieldNames, string sortBy, string sortOrder, int startRow, int numRows)
        {
            this.SessionAssert(500);
            // Unlike the CommandList service, this passes the caller's objectId along with
            // searchId; startRow and numRows are forwarded for paging.
            return Generalize(CommandListController.RunSavedSearch(SessionContext, objectId, searchId, fieldNames, sortBy, sortOrder, startRow, numRows));
        }
    }
}
