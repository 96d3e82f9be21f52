/*
 * Marks DownloadImageHandler as non-reusable, so ASP.NET creates a fresh instance for each
 * request.
 */
using System.Web;
using DataLayer;
using JsonReadWrite;

namespace SaaS.WebUI.handlers.SessionStorage
{
    public partial class DownloadImageHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
