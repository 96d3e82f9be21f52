/*
 * HTTP handler that serves an RSS 2.0 feed as UTF-8 XML. It asks the notification controller for
 * the feed built from the caller's session. If that throws, it builds an empty feed from the
 * exception instead. It then clears the response, writes the feed and ends the response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.ServiceModel.Syndication;
using System.Xml;
using SaaS.WebUI.Context;

namespace SaaS.WebUI
{
    public class FRSRSSNotification : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            SyndicationFeed feedData = null;

            try
            {
                feedData = src.NotificationController.GetFRSFeed(new SaaS.WebUI.SessionContext(ContextConverter.Convert(context)));
            }
            catch (Exception ex)
            {
                // Any failure still yields a well-formed feed, so the client receives valid RSS
                // rather than an error page.
                feedData = src.NotificationController.GetEmptyFRSFeed(ex);
            }

            // Clearing first drops anything already buffered, so the XML is the whole body.
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.ContentEncoding = System.Text.Encoding.UTF8;
            HttpContext.Current.Response.ContentType = "text/xml";

            XmlWriter writer = XmlWriter.Create(HttpContext.Current.Response.Output);
            var rssFormatter = new Rss20FeedFormatter(feedData);
            rssFormatter.WriteTo(writer);
            writer.Close();

            // Ending the response stops further pipeline processing after the feed is written.
            HttpContext.Current.Response.End();
        }

        public bool IsReusable
        {
            get
            {
                // False makes ASP.NET create a new handler instance for each request.
                return false;
            }
        }
    }
}
