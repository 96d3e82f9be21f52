using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using System.Web.UI;
using HEAT.WebUI.Cache;
using ScriptBuilder;
using Debug = System.Diagnostics.Debug;

namespace SaaS.WebUI
{
    /// <summary>
    /// Runs at the end of every request and adds long browser caching to responses under
    /// /Resources/.
    /// </summary>
    public class VirtualFileCacheHelper : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.EndRequest += OnEndRequest;
        }

        public void OnEndRequest(object Application, EventArgs e)
        {
            var app = (HttpApplication)Application;
            HttpContext context = app.Context;
            var appPath = context.Request.ApplicationPath;
            // At site root ApplicationPath is "/", which would give "//Resources/". Blanking it
            // gives "/Resources/". Under "/app" the prefix becomes "/app/Resources/".
            if (appPath == "/")
                appPath = "";
            var url = context.Request.Url.LocalPath;
            if (url.StartsWith(appPath + "/Resources/", StringComparison.InvariantCultureIgnoreCase))
            {
                // Get Virtual Path from our Custom Virtual Path Provider
                if (HostingEnvironment.VirtualPathProvider.FileExists(context.Request.FilePath))
                {
                    var file = HostingEnvironment.VirtualPathProvider.GetFile(context.Request.FilePath);
                }
                // A 365-day max-age, set whether or not any provider reports the file.
                context.Response.Cache.SetMaxAge(new TimeSpan(365, 0, 0, 0));
            }
        }

        /// <summary>
        /// Makes a physical file publicly cacheable for a year with Last-Modified and ETag. It
        /// returns without setting headers for a null context, empty path, unusable file or
        /// byte-range request.
        /// </summary>
        private static void SetCacheSettings(HttpContext context, string physicalPath)
        {
            if (context == null || string.IsNullOrEmpty(physicalPath))
            {
                return;
            }

            HttpRequest request = context.Request;
            HttpResponse response = context.Response;

            FileInfo fileInfo = GetFileInfo(physicalPath);
            // Bail if file does not exist

            if (fileInfo == null)
            {
                return;
            }
            // We must truncate the LastModifiedDate torwards zero since the last modified date of the file
            // can contain milliseconds and all HTTP headers are accurate upto seconds.
            var lastModifiedDate = new DateTime(fileInfo.LastWriteTimeUtc.Year,
                                                fileInfo.LastWriteTimeUtc.Month,
                                                fileInfo.LastWriteTimeUtc.Day,
                                                fileInfo.LastWriteTimeUtc.Hour,
                                                fileInfo.LastWriteTimeUtc.Minute,
                                                fileInfo.LastWriteTimeUtc.Second,
                                                0,
                                                DateTimeKind.Utc);

            DateTime now = DateTime.UtcNow;

            // LastModified must never be greater than DateTime.UtcNow or else IIS sends 304s.
            if (lastModifiedDate > now)
            {
                // Rounds now down to a whole second, so 12.7 s past the minute becomes 12 s. This
                // keeps Last-Modified at second precision.
                lastModifiedDate = new DateTime(now.Ticks - (now.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            }

            // Generate Etag and LastModified based on the last write timestamp
            string etag = GenerateETag(context, lastModifiedDate, now);

            var fileLength = fileInfo.Length;

            // A missing Range header counts as empty, so only a "bytes" range skips caching.
            if ((request.Headers["Range"] ?? "").StartsWith("bytes", StringComparison.InvariantCultureIgnoreCase))
            {
                // If byte range, do not cache and let HTTP handler handle the caching (206 Partial content).
                return;
            }

            // Prepare cache
            response.AddFileDependency(physicalPath);
            // Ties cached output to the file, so it is invalidated when the file changes.
            response.Cache.SetExpires(now.AddDays(365));
            response.Cache.SetLastModified(lastModifiedDate);
            response.Cache.SetETag(etag);
            response.Cache.SetCacheability(HttpCacheability.Public);
        }

        /// <summary>
        /// GetFileInfo via the physical path and check to see if it Exists and is not hidden
        /// </summary>
        private static FileInfo GetFileInfo(string physicalPath)
        {
            if (!File.Exists(physicalPath))
            {
                return null;
            }

            // Do not cache trailing dot(.) files
            if (physicalPath[physicalPath.Length - 1] == '.')
            {
                return null;
            }

            // Create FileInfo object that represents the file
            FileInfo fileInfo;
            // The FileInfo constructor can throw on a malformed path or a denied permission. Any
            // failure means the file is not cached.
            try
            {
                fileInfo = new FileInfo(physicalPath);
            }
            catch
            {
                return null;
            }

            // Do not cache hidden files
            if ((fileInfo.Attributes & FileAttributes.Hidden) != 0)
            {
                return null;
            }
            // Do not cache directories
            if ((fileInfo.Attributes & FileAttributes.Directory) != 0)
            {
                return null;
            }
            return fileInfo;
        }

        /// <summary>
        /// Given the last modified time and the current time, generates an etag that is weak when the two are close
        /// </summary>
        private static string GenerateETag(HttpContext context, DateTime lastModified, DateTime now)
        {
            // Both inputs are UTC, so the difference is in 100 ns ticks, the same unit as
            // TimeSpan.TicksPerSecond.
            long lastModifiedFileTime = lastModified.ToFileTime();
            long nowFileTime = now.ToFileTime();

            // Close to now == weak
            string eTag = lastModifiedFileTime.ToString("X8", CultureInfo.InvariantCulture);

            // Less than three seconds off = weak
            if (nowFileTime - lastModifiedFileTime <= TimeSpan.TicksPerSecond * 3L)
            {
                // The file may still be changing within the same few seconds, so the tag is weak.
                // Three seconds is 30,000,000 ticks.
                return "W/\"" + eTag + "\"";
            }

            // Strong
            return "\"" + eTag + "\"";
        }
    }
}
