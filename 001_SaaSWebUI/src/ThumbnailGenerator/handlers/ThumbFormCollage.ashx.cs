/*
 * HTTP handler that returns a PNG collage of form thumbnails. It calls SessionAssert first, then
 * builds a thumbnail for each form in the request over one shared connection. It combines the
 * thumbnails with the requested layout, applies optional zoom and writes the image to the
 * response.
 */
using System;
using ServiceManager.CommonIntegration;
using System.Web;
using System.Collections.Generic;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.ThumbnailGenerator.controllers;
using SaaS.WebUI.ThumbnailGenerator;

namespace SaaS.WebUI.ThumbnailGenerator.handlers
{
    /// <summary>
    /// Summary description for ThumbFormCollage
    /// </summary>
    public class ThumbFormCollage : SaaSWebHandler, IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            SessionAssert();

            FormCollageRequest request = new FormCollageRequest(context.Request);
            List<byte[]> RawImages = new List<byte[]>();
            using(DataLayer.IConnection connection = new DataLayer.Connection(SessionContext))
            {
                // A failure for one form is replaced by a FakeImage showing the exception message,
                // so the list keeps one image per requested form, in request order.
                foreach (ThumbGeneratorRequest r in request.formsRequests)
                {
                    byte[] rawImage = null;
                    try
                    {
                        ThumbStrategy strategy = ThumbStrategyFactory.GetThumbStrategy(r);
                        rawImage = ThumbnailManager.Instance.GetThumbnail(strategy, SessionContext.ApplicationID(), connection, SessionContext);
                    }
                    catch (Exception ex)
                    {
                        rawImage = ThumbnailManager.Instance.FakeImage(ex.Message);
                    }
                    RawImages.Add(rawImage);
                    
                }
            }
           

            // If the request names no forms, the list is empty and the diagonal layout throws on
            // its first image.
            CollageGenerator cgen = new CollageGenerator(request.layout);

            byte[] resultImage = cgen.GetCollageImage(RawImages);

            ZoomInfo info = new ZoomInfo(context.Request);
            if (info.ZoomType != ZoomType.None)
                resultImage = Zoomer.ApplyZoom(resultImage, info);

            context.Response.ContentType = "image/png";
            context.Response.OutputStream.Write(resultImage,0,resultImage.Length);
        }

        public bool IsReusable
        {
            get
            {
                // False, so the handler instance is not reused for later requests.
                return false;
            }
        }

    }

    
}
