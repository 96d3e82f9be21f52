/*
 * Returns a chart image that the client sends back as a data URI, as a PNG file download. The
 * base64 payload is taken from the "data" request value, decoded, and written back with an
 * attachment header named after the "filename" value. The response content type is always
 * image/png, whatever image type the data URI declares.
 */
using System;
using System.Web;
using System.Drawing.Imaging;


using System.Web.UI;
using ServiceManager.Service.Common;

using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Web.Services;

using SpreadsheetGear;

namespace SaaS.WebUI.handlers
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class ChartImage : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // Regex.Match throws ArgumentNullException when the "data" value is absent, so the
            // request fails before anything is written.
            string dataURI = context.Request["data"];
            string version = context.Request["version"];
            string fileName = context.Request["filename"];
            string format = context.Request["format"];

            // The lazy type group stops at the first comma and the data group takes everything
            // after it; for "data:image/png;base64,iVBOR..." the data group is "iVBOR...".
            string base64Data = Regex.Match(dataURI, "data:image/(?<type>.+?),(?<data>.+)").Groups["data"].Value;

            // Convert.FromBase64String throws FormatException if the payload is not valid base64.
            byte[] blob = Convert.FromBase64String(base64Data);

            ImageHandlerHelper.ShowNoImage(null);

            context.Response.ContentType = "image/png";
            // The ".png" extension is appended to the given name, so filename "chart" downloads as
            // "chart.png".
            context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + fileName + ".png\"");
            context.Response.BinaryWrite(blob);
            
            // CompleteRequest skips the remaining pipeline events without aborting the thread, so
            // the bytes already written are sent as they are.
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Copies the string's UTF-16 code units as raw bytes, two per character, so "ab" becomes a
        /// 4-byte array.
        /// </summary>
        private byte[] GetBytes(string data)
        {
            byte[] blob = new byte[data.Length * 2];
            System.Buffer.BlockCopy(data.ToCharArray(), 0, blob, 0, blob.Length);
            return blob;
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
