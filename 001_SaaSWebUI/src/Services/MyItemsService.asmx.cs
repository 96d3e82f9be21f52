/*
 * Each of the four script-callable methods calls SessionAssert first and then hands SessionContext
 * to MyItemsController. The service passes in callbacks for the work the controller takes as
 * arguments: raising localized UI errors, listing saved searches, building layout data, and
 * creating an ExecuteAction. Every method sets EnableSession = false, so none uses ASP.NET session
 * state; each relies on SessionContext.
 */
using System.Collections.Generic;
using System.Web.Services;
using System.Web.Script.Services;
using DataLayer;
using HEAT.MyItems.Controllers;
using HEAT.MyItems.Models;
using HEAT.MyItems.Models.Approval;
using HEAT.MyItems.Models.Incident;
using HEAT.ObjectMatching.Controllers;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.ObjectWorkspace;
using ServiceManager.Localization;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// The self-service My Items workspace (~/services/MyItems.asmx): its configuration, the user's recent items, an
    /// incident's update and an approver's vote, through MyItemsController.
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ScriptService]
    public class MyItemsService : AppWebService
    {
        [WebMethod(EnableSession = false)]
        public MyItemsConfig GetMyItemsWorkspaceData()
        {
            // Runs before any controller work.
            SessionAssert();
            // The error callback wraps the message, localized by S._E, in a
            // UserInterfaceException. The layout callback pairs each layout with its default list
            // view.
            return MyItemsController.GetMyItemsWorkspaceData(SessionContext, message => throw new UserInterfaceException(S._E(message)),
                SearchController.GetSavedSearchesList, layout => WorkspaceDef.GetLayoutData(layout, WorkspaceDef.FindDefaultListView(layout)));
        }

        [WebMethod(EnableSession = false)]
        public List<MyItem> GetRecent(string filterId, int maxRecordsCount, string orderByField, string orderDir, string searchText)
        {
            SessionAssert();
            return MyItemsController.GetRecent(filterId, maxRecordsCount, orderByField, orderDir, searchText, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public SaveAndActionResponse UpdateIncident(IncidentData data)
        {
            SessionAssert();
            // The factory gives the controller a new ExecuteAction each time it calls it.
            return MyItemsController.UpdateIncident(SessionContext, data, () => new ExecuteAction());
        }

        [WebMethod(EnableSession = false)]
        public ApprovalData SubmitVote(string approvalId, bool isApproved, string denyReason)
        {
            SessionAssert();
            // denyReason is passed through whether or not isApproved is true.
            return MyItemsController.SubmitVote(approvalId, isApproved, denyReason, SessionContext, () => new ExecuteAction());
        }
    }
}
