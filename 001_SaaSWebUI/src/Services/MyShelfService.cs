using System.Collections.Generic;
using System.Web.Script.Services;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI.MyShelf;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Services
{
    [ScriptService]
    public class MyShelfService : AdminUiWebService
    {
        public MyShelfService()
        {
        }

        public MyShelfService(HttpContext httpContext) : base(httpContext)
        {

        }

        /// <summary>
        /// Gets all my shelf items according to given parameters
        /// </summary>
        [WebMethod(Description = "Gets all my shelf items according to given parameters")]
        public GetMyShelfItemsResult GetMyShelfItems(PagingInfo pagingInfo, ShelfObjectType shelfObjectType)
        {
            //Check the user is logged in
            SessionAssert(500);

            return MyShelfController.GetMyShelfItems(SessionContext, pagingInfo, shelfObjectType);
        }

        /// <summary>
        /// Gets all my shelf items according to given parameters grouped by type
        /// </summary>
        [WebMethod(Description = "Gets all my shelf items according to given parameters grouped by type")]
        public GetMyShelfItemsByTypeResult GetMyShelfItemsByType(List<PagingInfo> pagingInfos)
        {
            //Check the user is logged in
            SessionAssert(500);

            return MyShelfController.GetMyShelfItemsByType(SessionContext, pagingInfos);
        }

        /// <summary>
        /// Adds objects of the same type to shelf by its ids
        /// </summary>
        [WebMethod(Description = "Adds objects of the same type to shelf by its ids")]
        public List<string> AddObjectsToShelf(string tableRef, List<string> ids)
        {
            //Check the user is logged in
            SessionAssert(500);

            // assign the transaction Id before any changes might occur
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return MyShelfController.AddObjectsToShelf(SessionContext, tableRef, ids, ShelfObjectType.Regular);
        }

        /// <summary>
        /// Adds objects of the different type to shelf by its ids
        /// </summary>
        [WebMethod(Description = "Adds objects of the different type to shelf by its ids")]
        public List<string> AddObjectsToShelfEx(List<InsertInfo> insertItem)
        {
            //Check the user is logged in
            SessionAssert(500);

            return MyShelfController.AddObjectsToShelfEx(SessionContext, insertItem, ShelfObjectType.Regular);
        }

        /// <summary>
        /// Delete shelf item by shelf item id
        /// </summary>
        [WebMethod(Description = "Delete shelf item by shelf item id")]
        public DeleteMyShelfItemResult DeleteMyShelfItem(string recId)
        {
            //Check the user is logged in
            SessionAssert(500);

            return MyShelfController.DeleteMyShelfItem(SessionContext, recId);
        }

        /// <summary>
        /// Adds dashboards to shelf by its ids
        /// </summary>
        [WebMethod(Description = "Adds dashboards to shelf by its ids")]
        public List<string> AddDashboardsToShelf(List<string> ids)
        {
            //Check the user is logged in
            SessionAssert(500);
            
            return MyShelfController.AddDashboardsToShelf(SessionContext, ids);
        }

        /// <summary>
        /// Adds reports to shelf by its ids
        /// </summary>
        [WebMethod(Description = "Adds reports to shelf by its ids")]
        public List<string> AddReportsToShelf(List<string> ids)
        {
            //Check the user is logged in
            SessionAssert(500);

            return MyShelfController.AddReportsToShelf(SessionContext, ids);
        }
    }
}
