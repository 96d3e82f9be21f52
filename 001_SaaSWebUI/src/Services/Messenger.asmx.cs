/*
 * A script-callable web service for a per-user message board. It posts, lists, removes and edits
 * messages through MessengerController under the caller's session. Listing turns the controller's
 * messages into an RSS 2.0 document and returns it as a string inside a GenericResult. Remove and
 * update call the listing method afterwards, so each returns the refreshed feed for the same
 * count. Failures are returned as an ErrorResult with Code -1 and the exception message, with the
 * stack trace only when debugging is enabled.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using SaaS.WebUI.Messenger;

using System.ServiceModel.Syndication;
using System.Text;
using System.Xml;
using ServiceManager.Shared;
using DataLayer;
using JsonReadWrite;
using Microsoft.AspNetCore.Http;
using ServiceManager.Logging;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Summary description for Messenger
    /// </summary>
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class Messenger : AppWebService
    {
        public Messenger ()
        {
        }

        public Messenger (HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod(Description = "Post message")]
        public GenericResult postMessage (string SentTo, string MessageBody)
        {
            // This check sits outside the try, so if it throws, the exception leaves the call
            // instead of becoming an ErrorResult as in the other methods.
            base.SessionAssert(500);
            try
            {
                MessengerController.postMessage(AppUser, SentTo, MessageBody, null, SessionContext);
                // On success the result has Code 0 and a single empty string in Data.
                return new GenericResult() { Code = 0, Data = new object[] { "" } };
            }
            catch (Exception x)
            {
                // ErrorResult is returned as a GenericResult. Data holds the stack trace only when
                // an HTTP context exists and debugging is enabled; otherwise it is an empty array.
                return new ErrorResult() { Code = -1, Data = Context != null && Context.IsDebuggingEnabled ? new object[] { x.StackTrace } : new object[0], ErrorMessage = x.Message };
            }

        }

        [WebMethod(Description = "return all messages after offset")]
        public GenericResult getUserMessages (int count)
        {
            try
            {
                base.SessionAssert(500);
                var lst = MessengerController.getUserMessages(AppUser, count, SessionContext);
                // The feed link and every item link are the URL of the current client request,
                // converted from the System.Web context.
                var link = SaaS.WebUI.UrlResolver.GetClientRequestUrl(SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current).Request);

                SyndicationFeed feed = new SyndicationFeed("Bulletin Board", "SaaS", link, "Bulletin Board", DateTime.Now);
                feed.Generator = "Quamenia Service Manager";
                List<SyndicationItem> items = new List<SyndicationItem>();
                foreach (var message in lst)
                {
                    // Each message becomes one item: description as title, body as content,
                    // creator as author, severity text as category and its Id as the item id.
                    SyndicationItem item = new SyndicationItem(message.MessageDescription, message.MessageBody, link);
                    item.Authors.Add(new SyndicationPerson (message.CreatedBy));
                    item.Categories.Add(new SyndicationCategory((message.Severity).ToString()));
                    item.PublishDate = message.CreateDateTime;
                    item.Id = (message.Id).ToString();
                    items.Add(item);
                }
                feed.Items = items;
                StringBuilder sb = new StringBuilder();
                XmlWriter writer = XmlWriter.Create(sb);
                feed.SaveAsRss20(writer);
                // The writer is flushed before sb is read, so the buffered RSS text is in the
                // builder when ToString runs.
                writer.Flush();
                writer.Close();
                return new GenericResult() { Code = 0, Data = new object[] { sb.ToString() } };
            }
            catch (Exception x)
            {
                return new ErrorResult() { Code = -1, Data = Context != null && Context.IsDebuggingEnabled ? new object[] { x.StackTrace } : new object[0], ErrorMessage = x.Message };
            }
        }

        [WebMethod(Description = "Remove message by Id. Operation allowed for message owner or administrator")]
        public GenericResult removeMessage (int id, int count)
        {
            try
            {
                base.SessionAssert(500);
                MessengerController.removeMessage(id, SessionContext);
                // Returns the refreshed feed. Errors from this call are already turned into an
                // ErrorResult inside getUserMessages.
                return getUserMessages(count);
            }
            catch (Exception x)
            {
                return new ErrorResult() { Code = -1, Data = Context != null && Context.IsDebuggingEnabled ? new object[] { x.StackTrace } : new object[0], ErrorMessage = x.Message };
            }

        }

        [WebMethod(Description = "update already existent message")]
        public GenericResult updateMessage (int id, int count, string SentTo, string MessageBody)
        {
            try
            {
                base.SessionAssert(500);
                MessengerController.updateMessage(id, SentTo, MessageBody, null, SessionContext);
                return getUserMessages(count);
            }
            catch (Exception x)
            {
                return new ErrorResult() { Code = -1, Data = Context != null && Context.IsDebuggingEnabled ? new object[] { x.StackTrace } : new object[0], ErrorMessage = x.Message };
            }
        }

    }
}
