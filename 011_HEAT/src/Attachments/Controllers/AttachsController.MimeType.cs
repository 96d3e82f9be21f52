/*
 * Maps a file name to a MIME type through ASP.NET's MimeMapping, returning
 * application/octet-stream for a null or empty name.
 */
using System.IO;
using System.Web;

namespace HEAT.Attachments.Controllers
{
    public static partial class AttachsController
    {
        public static string GetMimeType(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return "application/octet-stream";
            }

            return MimeMapping.GetMimeMapping(Path.GetFileName(fileName));
        }
    }
}
