/*
 * Produces the bytes and content type for a profile photo. It reads the EmployeePhoto column of
 * the contact-store row with the given RecId, passes it through TransformImage for the requested
 * size and labels it PNG. With no stored photo it loads one of three default images from disk,
 * chosen by size. A positive revision makes the response privately cacheable with an ETag built
 * from the id and revision.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using DataLayer;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.SocialIT
{
    public partial class DownloadProfilePhotoHandler
    {
        private void GetProfilePhoto(HttpContext context, string id, Size size, short revision, out byte[] image, out string contentType)
        {
            var sessionContext = new SessionContext(ContextConverter.Convert(context));
            byte[] photo = null;

            using (var conn = new Connection(sessionContext))
            using (var query = new Query())
            {
                var store = new IdentityStore(sessionContext);
                query.Connection = conn;
                query.AddTable(store.ContactStoreTableName);
                query.AddField("EmployeePhoto");
                query.AddWhere(r => r.tf["RecId"] == id);
                photo = query.Select(r => r.tf["EmployeePhoto"].GetValue() as byte[]).FirstOrDefault();
            }

            if (photo != null && photo.Length > 0)
            {
                image = TransformImage(photo, size);
                contentType = "image/png";
            }
            else
            {
                // Any size other than the UC and big sizes falls back to the small default.
                var defaultPhoto = size == UCPhotoSize ? DefaultUCPhoto : size == BigPhotoSize ? DefaultBigPhoto : DefaultSmallPhoto;
                image = File.ReadAllBytes(context.Server.MapPath(defaultPhoto));
                contentType = GetContentType(defaultPhoto);
            }

            if (revision > 0)
            {
                context.Response.Cache.SetCacheability(HttpCacheability.Private);
                // Example: id abc with revision 3 gives the ETag "abc-3", so each new revision
                // changes the tag.
                context.Response.Cache.SetETag("\"" + id + "-" + revision + "\"");
            }
        }
    }
}
