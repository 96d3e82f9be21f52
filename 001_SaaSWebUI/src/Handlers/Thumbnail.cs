/*
 * Returns a PNG thumbnail for the current session: after SessionAssert, the request selects a
 * thumbnail strategy and ThumbnailManager renders it over a connection that is disposed
 * afterwards. A failure is logged and replaced by a placeholder image carrying the exception
 * message, and a null result gets a generic placeholder, so generation failures still produce
 * image bytes. Optional zoom parameters are applied last.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Logger = ServiceManager.Logging.LogAccess;
using DataLayer;
using SaaS.WebUI.ThumbnailGenerator;
using SaaS.WebUI.ThumbnailGenerator.controllers;
using ServiceManager.Logging;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Handlers
{
    public class Thumbnail : SaaSWebHandler, IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// One logger instance is shared by all requests through the static field.
        /// </summary>
        private static readonly LogAccess _logger = new Logger();

        public void ProcessRequest(HttpContext context)
        {
            // Throws before any work when one of the session checks fails.
            SessionAssert();
            byte[] imageData = null;
            try
            {
                ThumbStrategy thumbStrategy = ThumbStrategyFactory.GetThumbStrategy(
                    new ThumbGeneratorRequest(context.Request));

                using (var conn = new Connection(SessionContext))
                {
                    imageData = ThumbnailManager.Instance
                        .GetThumbnail(thumbStrategy, SessionContext.ApplicationID(), conn, SessionContext);
                }
            }
            catch (Exception ex)
            {
                var currentContext = HttpContext.Current;             
                var httpContext = ContextConverter.Convert(currentContext);
                _logger.LogError(
                    SubSystemID.SAAS_HTTP_HANDLER, 
                    LoggingContext.FromHttpContext(httpContext),
                     ex, null, null);

                 imageData = ThumbnailManager.Instance
                    .FakeImage(ex.Message);
            }

            if (imageData == null)
                imageData = ThumbnailManager.Instance.FakeImage("Unable to generate image");

            var zoomInfo = new ZoomInfo(context.Request);
            if (zoomInfo.ZoomType != ZoomType.NONE)
                imageData = Zoomer.ApplyZoom(imageData, zoomInfo);

            context.Response.ContentType = "image/png";
            context.Response.OutputStream.Write(imageData, 0, imageData.Length);
        }

        public bool IsReusable
        {
            get { return false; }
        }
    }
}
