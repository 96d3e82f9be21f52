/*
 * Serves a user's profile photo as raw bytes over HTTP. ProcessRequest picks a target size from
 * the ftype parameter and falls back to the current user's business object id when no id is given.
 * It hands id, size and revision to GetProfilePhoto, then writes the returned bytes with the
 * returned content type. TransformImage scales an image to the target width onto a white PNG
 * canvas, and GetContentType maps a file extension to a MIME type.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using DataLayer;
using DataLayer.Security.SaaS;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.SocialIT
{
    public partial class DownloadProfilePhotoHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            string id = context.Request["id"];
            string revision = context.Request["revision"] ?? "1";
            // Any ftype value selects the 65x65 size, "UserCard" narrows it to 44x44, and no ftype
            // gives 45x45.
            var newSize = context.Request["ftype"] != null ? BigPhotoSize : SmallPhotoSize;
            if (context.Request["ftype"] == "UserCard")
            {
                newSize = UCPhotoSize;
            }

            byte[] image;
            string contentType;

            // Without an id in the query string, the id is taken from the session's current user.
            if (string.IsNullOrEmpty(id))
            {
                var HttpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                // here request came without id, probably from SelfService
                CurrentRequest currentRequest = new CurrentRequest(HttpContext.Request);
                id = DataLayer.Security.SaaS.AuthorizationSaaS.CachedUserInfo.GetCurrentUserBusinessObjectId(currentRequest.SessionContext);
            }

            // Nothing is written when no id can be found. Revision defaults to "1" and must parse
            // as a 16-bit integer below.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(revision))
            {
                return;
            }

            GetProfilePhoto(context, id, newSize, Convert.ToInt16(revision), out image, out contentType);

            context.Response.Clear();
            context.Response.ContentType = contentType;
            context.Response.BinaryWrite(image);
            // Ends the request right after the image bytes, skipping the remaining pipeline
            // events.
            context.ApplicationInstance.CompleteRequest();
        }

        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Changes the image so it fits desired size, cropping it to proper aspect ratio (if image is too wide).
        /// </summary>
        /// <param name="data">Image data in byte array</param>
        /// <param name="reqSize">Size to resize image to</param>
        /// <returns></returns>
        private byte[] TransformImage(byte[] data, Size reqSize)
        {
            int width = reqSize.Width;
            int height = reqSize.Height;

            using (var origImg = ByteArrayToImage(data))
            using (var src = new Bitmap(origImg))
            {
                // Height is cut only for wide sources. For a 130x65 source and a 65x65 target,
                // 65*65/130 = 32, so the canvas becomes 65x32; narrower or taller sources keep the
                // full target height.
                int cropHeight = height;
                if (src.Width > width)
                {
                    int destHeightIfToWide = (src.Height*width)/src.Width;
                    if (destHeightIfToWide < height)
                    {
                        cropHeight = destHeightIfToWide;
                    }
                }

                //create the bitmap object
                using (var bitmap = new Bitmap(width, cropHeight, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        //map the width/height to the drawing area
                        var t = new Matrix();
                        // Scaling is uniform and based on width alone, so a tall source is drawn
                        // taller than the canvas and its bottom is clipped; a small source is
                        // scaled up.
                        var scale = (float) width/src.Width;
                        t.Scale(scale, scale, MatrixOrder.Append);

                        //clip to our region
                        g.SetClip(new Rectangle(0, 0, width, height));
                        g.Transform = t;
                        t.Dispose();
                        //set the quality settings for the bitmap
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                        //make the whole image white
                        g.Clear(Color.White);
                        //draw the image in the specified area
                        g.DrawImage(src, 0, 0, src.Width, src.Height);

                        //save result into stream
                        var stream = new MemoryStream();
                        bitmap.Save(stream, ImageFormat.Png);
                        // MemoryStream.ToArray still works after Close, so the PNG bytes can be
                        // read below.
                        stream.Close();
                        src.Dispose();
                        bitmap.Dispose();
                        g.Dispose();
                        return stream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// The stream is left open because Image.FromStream needs it for the image's whole
        /// lifetime; the caller disposes the image.
        /// </summary>
        private Image ByteArrayToImage(byte[] byteArrayIn)
        {
            var ms = new MemoryStream(byteArrayIn);
            return Image.FromStream(ms);
        }

        /// <summary>
        /// The extension match ignores case; unknown extensions give application/octet-stream.
        /// </summary>
        private string GetContentType(string fileName)
        {
            string contentType = "application/octet-stream";
            if (fileName.ToLower().EndsWith(".png"))
            {
                contentType = "image/png";
            }
            else if (fileName.ToLower().EndsWith(".jpg") || fileName.ToLower().EndsWith(".jpeg"))
            {
                contentType = "image/jpeg";
            }
            else if (fileName.ToLower().EndsWith(".gif"))
            {
                contentType = "image/gif";
            }
            else if (fileName.ToLower().EndsWith(".bmp"))
            {
                contentType = "image/bmp";
            }
            return contentType;
        }

        /// <summary>
        /// Target photo sizes in pixels.
        /// </summary>
        private static readonly Size BigPhotoSize = new Size(65, 65);
        private static readonly Size SmallPhotoSize = new Size(45, 45);
        private static readonly Size UCPhotoSize = new Size(44, 44);
        private const string DefaultSmallPhoto = "../images/defaultUserPhoto.gif";
        private const string DefaultBigPhoto = "../images/defaultUserPhoto.gif";
        private const string DefaultUCPhoto = "../images/defaultUserCardPhoto.png";
    }
}
