/*
 * Answers an image request with the bytes stored in a business object's binary field. When the
 * record or field is missing or the field is empty, it writes a placeholder instead. When the
 * request asks for a size, it writes the image rescaled to that size as a PNG.
 */
using System.Drawing;
using System.Web;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.handlers
{
    public partial class BusinessObjectImageHandler : SaaSWebHandler
    {
        /// <summary>
        /// Writes the image stored in the business object's image field (o: "TableRef#RecId", f: field name), scaled to the requested size.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // SessionContext, which reads the field, is used only after SessionAssert has run.
            SessionAssert();

            Size? requiredSize = ImageHandlerHelper.ExtractSize(context);
            byte[] data = BinaryFieldDownloader.GetByteArrayData(context.Request["o"], context.Request["f"], null, SessionContext);
            // A null result means the id, record or field could not be found, so the no-image
            // placeholder is written. An empty array means the field exists but holds nothing, so
            // the separate empty-image placeholder is written.
            if (data == null)
            {
                ShowNoImage(context, requiredSize);
                return;
            }
            if (data.Length == 0)
            {
                ShowEmptyImage(context, requiredSize);
                return;
            }

            // With a size the output is always PNG. Without one, the stored bytes go out
            // unchanged, with a content type worked out from those bytes.
            if (requiredSize.HasValue)
            {
                context.Response.ContentType = "image/png";
                context.Response.BinaryWrite(ImageHandlerHelper.TransformImage(data, requiredSize.Value));
            }
            else
            {
                context.Response.ContentType = ImageHandlerHelper.GetContentTypeByData(data);
                context.Response.BinaryWrite(data);
            }
        }
    }
}
