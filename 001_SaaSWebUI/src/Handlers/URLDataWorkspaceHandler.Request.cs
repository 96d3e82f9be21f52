using System;
using System.Web;

namespace SaaS.WebUI.handlers
{
    public partial class URLDataWorkspaceHandler
    {
        /// <summary>
        /// Writes the workspace data addressed by the request URL, or an empty page when there is none.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            throw new NotImplementedException();
        }
    }
}
