/*
 * Adds a constructor that takes the client host name from the current web request, or an empty
 * string when there is none.
 */
using System.IO;
using System.Web;
using DataLayer;

namespace SaaS.WebUI.Handlers
{
    public partial class AttachmentInsert
    {
        public AttachmentInsert(Stream fileStream, string fileName, string objectId, string objectType, ISessionContext context)
          : this(fileStream, fileName, HttpContext.Current?.Request.UserHostName ?? string.Empty, objectId, objectType, context)
        {
        }
    }
}
