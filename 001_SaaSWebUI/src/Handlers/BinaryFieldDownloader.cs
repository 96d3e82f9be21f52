/*
 * HTTP handler that downloads the bytes of one field of a business object as a file. The query
 * string gives the object ID, field name, info-tip occurrence and download file name. Headers are
 * set before GetByteArrayData runs, any failure becomes a 404, and the response is flushed and
 * ended in every case.
 */
using System;
using System.Web;
using System.Web.Services;
using SaaS.WebUI;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.Handlers
{
  [WebService]
  [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
  public partial class BinaryFieldDownloader : IHttpHandler, System.Web.SessionState.IRequiresSessionState
  {
    public void ProcessRequest(HttpContext context)
    {
            string objectId = context.Request["o"];
            string fieldName = context.Request["f"];
            string infoTipOccurrence = context.Request["i"];
            string fileName = context.Request["n"];
            Microsoft.AspNetCore.Http.HttpContext contextCore = ContextConverter.Convert(context);
            HttpResponse response = context.Response;
            try
            {
                response.ClearHeaders();
                response.ContentType = "application/octet-stream";
                // The n parameter goes into the filename header exactly as given, inside double
                // quotes.
                response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", fileName));
                var sessionContext = new SessionContext(contextCore);
                byte[] arr = GetByteArrayData(objectId, fieldName, infoTipOccurrence, sessionContext);
                response.AddHeader("Content-Length", arr.Length.ToString());
                if (arr != null) response.BinaryWrite(arr);
            }
            catch (Exception)
            {
                response.StatusCode = 404;
            }
            finally
            {
                response.Flush();
                response.End();
            }
            string attachmentID = context.Request["objectid"];
            new AttachmentSend(context, contextCore, attachmentID, null).Send();
        }

    public bool IsReusable
    {
      get
      {
        // Returning false makes the runtime create a new handler for each request.
        return false;
      }
    }
  }
}
