/*
 * Serves a named image from the image manager over HTTP, either by streaming a file from disk or
 * by writing an in-memory buffer. ProcessRequest looks the image up for the default skin and sends
 * a 404 when it is absent. Both send paths go through OutputHeaders, which sets the cache headers
 * and content type. OutputHeaders returns false after answering 304 when the client's
 * If-Modified-Since matches the last-modified time, and the caller then skips the body. When no
 * content type is supplied, it is taken from the Windows registry by file extension.
 */
using System;
using System.Globalization;
using System.IO;
using System.Web;
using HEAT.ImageManager;
using DataLayer;
using System.Web.Services;
using Microsoft.Win32;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.handlers
{
    /// <summary>
    /// Summary description for ImageDownloadHandler
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = System.Web.Services.WsiProfiles.BasicProfile1_1)]
    public class ImageDownloadHandler : IHttpHandler
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            var lcontext = context.Convert();
            // Path.GetFileName drops any directory part, so "a/b/logo.png" becomes "logo.png".
            string fileName = Path.GetFileName(context.Request["name"]);
            var img = ImageManagerController.GetImageByName(
                fileName,
                AppLoaderConfig.DefaultSkinID,
                new SessionContext(lcontext));

            if (img == null)
            {
                Send404Status(context);
                return;
            }

            // A file path takes precedence over a buffer. If the path is empty and the buffer is
            // null or empty, nothing is written.
            if (!string.IsNullOrEmpty(img.FilePath))
                SendFile(context, img.FilePath);
            else if (img.Buffer != null && img.Buffer.Length > 0)
                SendBlob(context, fileName, img.ContentType, img.Buffer, img.LastMod);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the "Content Type" value under HKEY_CLASSES_ROOT for the lowercased extension. It
        /// falls back to application/octet-stream when the key or the value is absent.
        /// </summary>
        private string GetContentType(string fileName)
        {
            string contentType = "application/octet-stream";
            string ext = Path.GetExtension(fileName).ToLower();
            using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(ext))
            {
                if (regKey != null && regKey.GetValue("Content Type") != null)
                    contentType = regKey.GetValue("Content Type").ToString();
            }

            return contentType;
        }

        private bool OutputHeaders(System.Web.HttpContext context, string fileName, string contentType)
        {
            // When no file exists at fileName, the last-modified time defaults to one day before
            // now.
            DateTime lastMod = DateTime.Now.AddDays(-1);
            if (File.Exists(fileName))
            {
                FileInfo fileInfo = new FileInfo(fileName);
                lastMod = fileInfo.LastWriteTime;
            }

            return OutputHeaders(context, fileName, contentType, lastMod);
        }

        private bool OutputHeaders(System.Web.HttpContext context, string fileName, string contentType, DateTime lastMod)
        {
            if (string.IsNullOrEmpty(contentType))
                contentType = GetContentType(fileName);

            context.Response.ClearHeaders();

            // For a real file, ASP.NET derives Last-Modified from the file's own timestamp.
            // Otherwise the supplied lastMod is sent.
            if (File.Exists(fileName))
            {
                context.Response.AddFileDependency(fileName);
                context.Response.Cache.SetLastModifiedFromFileDependencies();
            }
            else
            {
                context.Response.Cache.SetLastModified(lastMod);
            }

            context.Response.Cache.SetCacheability(HttpCacheability.Public);

            // Do not send data for cached data
            if (!string.IsNullOrEmpty(context.Request.Headers["If-Modified-Since"]))
            {
                // The header uses the RFC 1123 ("r") format. It is converted to local time so it
                // can be compared with lastMod, which is local.
                DateTime modifiedSince = DateTime.ParseExact(context.Request.Headers["If-Modified-Since"], "r", CultureInfo.InvariantCulture).ToLocalTime();
                // compare with precision to seconds
                if (modifiedSince.ToString() == lastMod.ToString())
                {
                    context.Response.StatusCode = 304;
                    context.Response.StatusDescription = "Not Modified";
                    context.Response.AddHeader("Content-Length", "0");
                    System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                    // False tells the caller the 304 has already been sent and no body may follow.
                    return false;
                }
            }

            // "inline" asks the browser to display the image rather than save it.
            context.Response.AddHeader("Content-Disposition", String.Format(CultureInfo.InvariantCulture, "inline; filename=\"{0}\"", Path.GetFileName(fileName)));
            context.Response.ContentType = contentType;
            return true;
        }

        private void SendFile(System.Web.HttpContext context, string fileName)
        {
            if (!OutputHeaders(context, fileName, null))
                return;
            context.Response.TransmitFile(fileName);
            System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        private void SendBlob(System.Web.HttpContext context, string fileName, string contentType, byte[] buffer, DateTime lastMod)
        {
            if (!OutputHeaders(context, fileName, contentType, lastMod))
                return;
            context.Response.BinaryWrite(buffer);
            System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        private void Send404Status(System.Web.HttpContext context)
        {
            // Only the status is set. No body is written.
            context.Response.Status = "404 Not Found";
            System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
        }
    }
}
