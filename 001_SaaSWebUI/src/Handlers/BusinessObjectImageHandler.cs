/*
 * A partial HTTP handler for business-object images; this part writes placeholder PNG images whose
 * bytes come from ImageHandlerHelper, optionally sized to the requested dimensions, and declares
 * the handler non-reusable.
 */
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;

using System.Security;

using DataLayer;
using DataLayer.Cache;
using DataLayer.Cache.Bus;

using ServiceManager.Service.Common;

using SaaS.WebUI;

namespace SaaS.WebUI.handlers
{
    public partial class BusinessObjectImageHandler : IHttpHandler
    {
        /// <summary>
        /// Writes the "empty" placeholder PNG; requiredSize is passed through unchanged, so null
        /// leaves the sizing to ImageHandlerHelper.
        /// </summary>
        void ShowEmptyImage(HttpContext context, Size? requiredSize)
        {
            context.Response.ContentType = "image/png";
            context.Response.BinaryWrite(ImageHandlerHelper.ShowEmptyImage(requiredSize));
        }

        void ShowNoImage(HttpContext context, Size? requiredSize)
        {
            context.Response.ContentType = "image/png";
            context.Response.BinaryWrite(ImageHandlerHelper.ShowNoImage(requiredSize));
        }

        /// <summary>
        /// False makes ASP.NET create a new handler instance for each request instead of pooling
        /// one.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
