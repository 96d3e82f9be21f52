/*
 * Web service with one method, which asks an inbox monitor item controller to build the XSL for
 * the monitor items tied to a mailbox.
 */
using System.Web.Script.Services;
using System.Web.Services;
using wsi = System.Web.Services.WsiProfiles;
using ServiceManager.Logging;
using SaaS.WebUI;
using HEAT;
using System.ComponentModel;
using SaaS.WebUI.Http;
using SaaS.WebUI.Services.Controllers;
using SaaS.WebUI.Services;
using DataLayer.Email;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = wsi.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService()]
    public class InboxMonitorItemService : AppWebService
    {
        private readonly IInboxMonitorItemController _controller;
        public InboxMonitorItemService()
        {
            // Default path: the controller works over a data connection built from the current
            // SessionContext, and its second argument is null.
            _controller = new InboxMonitorItemController(new DataLayer.Connection(SessionContext), null);
        }

        /// <summary>
        /// Takes a ready controller, so the web method can run without this class creating a
        /// connection.
        /// </summary>
        public InboxMonitorItemService(DataLayer.Email.IInboxMonitorItemController monitorItemController) {
            _controller = monitorItemController;
        }

        [WebMethod]
        public void BuildXSLForAssociatedMonitorItems(string mailboxId)
        {
            _controller.BuildXSLForAssociatedMonitorItems(mailboxId, null);
        }

    }
}
