/*
 * Routes download requests to the matching sender. An objectid with type=Report goes to
 * ReportAttachmentSend, any other objectid goes to AttachmentSend, and a bid goes to
 * BlobAttachmentSend. A request with neither parameter gets no body.
 */
using System;
using System.Web;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Handlers
{
    [WebService]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class DownloadAttachmentHandler : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            string attachmentID = context.Request["objectid"];
            string blobID = context.Request["bid"];            

            Microsoft.AspNetCore.Http.HttpContext contextCore = ContextConverter.Convert(context);

            if (!string.IsNullOrEmpty(attachmentID))
            {
                if (context.Request["type"] == "Report")
                {
                    new ReportAttachmentSend(context, contextCore, attachmentID, context.Request["objectname"], context.Request["downloadReportTemplate"]).Send();
                }
                else
                {
                    // No name is passed, so Send loads the name from the stored attachment record.
                    new AttachmentSend(context, contextCore, attachmentID, null).Send();
                }
            }
            else if (!string.IsNullOrEmpty(blobID))
            {
                new BlobAttachmentSend(context, contextCore, blobID).Send();
            }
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
