/*
 * Provides an ASMX script service for a bulletin-board messenger that posts, lists, updates and
 * removes messages through MessengerController. Listing turns the user's messages into an RSS 2.0
 * feed string wrapped in a GenericResult. Update and remove call getUserMessages with the caller's
 * count, so they return the refreshed list. Failures come back as an ErrorResult with Code -1 and
 * the exception message, plus the stack trace only when the request context has debugging enabled.
 */
namespace SaaS.WebUI.Messenger
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Text;
    using System.Web;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Web.Script.Serialization;
    using System.Xml;
    using System.Xml.Serialization;
    using System.ServiceModel.Syndication;
    using SaaS.WebUI.MetaData;
    using SaaS.WebUI.Services;
    using SaaS.WebUI.Context;

    using Microsoft.AspNetCore.Http;


    /// <summary>
    /// Summary description for MessengerService
    /// </summary>
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class MessengerService : AppWebService
    {
        public MessengerService() { }

        public MessengerService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        /// <summary>
        /// On success returns Code 0 with a single empty string as data. SessionAssert runs outside
        /// the try here, unlike in the other methods, so a failure there is not turned into an
        /// ErrorResult.
        /// </summary>
        [WebMethod(Description = "Post message")]
        public GenericResult postMessage(String SentTo, String MessageBody)
        {
            SessionAssert(500);

            GenericResult result;
            try
            {
                MessengerController.postMessage(this.AppUser, SentTo, MessageBody,null,SessionContext);
                result = new GenericResult();
                result.Code = 0;
                result.Data = new Object[] { "" };

            }
            catch ( Exception e )
            {
                // Data holds the stack trace only when a context exists and debugging is enabled,
                // otherwise an empty array.
                result = new ErrorResult { Code = -1, Data = ( ( this.Context != null ) && ( this.Context.IsDebuggingEnabled ) ) ? new Object[] { e.StackTrace } : new Object[0], ErrorMessage = e.Message };
            }
            return result;
        }


        /// <summary>
        /// count is passed to MessengerController.getUserMessages unchanged.
        /// </summary>
        [WebMethod(Description = "return all messages after offset")]
        public GenericResult getUserMessages(Int32 count)
        {
            try
            {
                SessionAssert(500);
                List<SinkMessage> messages = MessengerController.getUserMessages(this.AppUser, count, this.SessionContext);
                // The client's request URL becomes both the feed link and every item's link.
                Uri appURI = UrlResolver.GetClientRequestUrl(ContextConverter.Convert(System.Web.HttpContext.Current).Request);
                // The arguments are title, description, alternate link, feed id and last-updated
                // time, so "Bulletin Board" serves as both title and id, and the local time stamps
                // the feed.
                SyndicationFeed feed = new SyndicationFeed("Bulletin Board", "SaaS", appURI, "Bulletin Board", DateTime.Now);
                feed.Generator = "Quamenia Service Manager";


                List<SyndicationItem> items = new List<SyndicationItem>();
                foreach (SinkMessage rec in messages)
                {
                    // The message description becomes the item title and the body becomes its
                    // content.
                    SyndicationItem item = new SyndicationItem(rec.MessageDescription, rec.MessageBody, appURI);
                    item.Authors.Add(new SyndicationPerson(rec.CreatedBy));
                    // Severity is carried as a category text.
                    item.Categories.Add(new SyndicationCategory(rec.Severity.ToString()));
                    item.PublishDate = rec.CreateDateTime;
                    // The message Id becomes the item id, the value removeMessage and
                    // updateMessage take.
                    item.Id = rec.Id.ToString();
                    items.Add(item);
                }
                feed.Items = items;
                StringBuilder sb = new StringBuilder();
                // Writing into a StringBuilder makes the XML declaration name UTF-16. Flush and
                // Close must run before sb is read, or the feed may be cut short.
                XmlWriter writer = XmlWriter.Create(sb);
                feed.SaveAsRss20(writer);
                writer.Flush();
                writer.Close();
                GenericResult result = new GenericResult();
                result.Code = 0;
                result.Data = new Object[] { sb.ToString() };
                return result;
            }
            catch ( Exception ex )
            {
                return new ErrorResult { Code = -1, Data = ( (this.Context != null) && (this.Context.IsDebuggingEnabled) ) ? new Object[] { ex.StackTrace } : new Object[0], ErrorMessage = ex.Message };
            }
        }

        [WebMethod(Description = "Remove message by Id. Operation allowed for message owner or administrator")]
        public GenericResult removeMessage(Int32 id, Int32 count)
        {
            try
            {
                SessionAssert(500);
                MessengerController.removeMessage(id, this.SessionContext);
                // The list is rebuilt through getUserMessages after removal, so the response has
                // the same shape as a list request, and errors inside it also come back as
                // ErrorResult.
                return getUserMessages(count);
            }
            catch ( Exception ex )
            {
                return new ErrorResult { Code = -1, Data = ((this.Context != null) && (this.Context.IsDebuggingEnabled) ) ? new Object[] { ex.StackTrace } : new Object[0], ErrorMessage = ex.Message };
            }
        }

        [WebMethod(Description = "update already existent message")]
        public GenericResult updateMessage(Int32 id,Int32 count, String SentTo, String MessageBody)
        {
            try
            {
                SessionAssert(500);
                // As with removeMessage, the refreshed list, not the updated message alone, is
                // returned.
                MessengerController.updateMessage(id, SentTo, MessageBody, null, this.SessionContext);
                return getUserMessages(count);
            }
            catch ( Exception ex )
            {
                return new ErrorResult { Code = -1, Data = ((this.Context != null) && this.Context.IsDebuggingEnabled ) ? new Object[] { ex.StackTrace } : new Object[0], ErrorMessage = ex.Message };
            }
        }

    }
}
