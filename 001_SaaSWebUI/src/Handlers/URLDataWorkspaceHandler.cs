/*
 * Part of a partial handler for URL data workspaces; it answers with an empty HTML response when
 * there is no data to show and declares the handler non-reusable.
 */
using System.Web;
using System.Drawing.Imaging;

using System.Security;

using DataLayer;
using DataLayer.Cache;
using DataLayer.Cache.Bus;

using ServiceManager.Service.Common;

using SaaS.WebUI;

using SpreadsheetGear;

using System.Diagnostics.CodeAnalysis;

namespace SaaS.WebUI.handlers
{
    public partial class URLDataWorkspaceHandler : IHttpHandler
    {
        /// <summary>
        /// Sets text/html and writes an empty body, so the client gets a successful response with
        /// no content.
        /// </summary>
        void ShowNoData(HttpContext context)
        {
            context.Response.ContentType = "text/html";
            context.Response.Write("");
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
