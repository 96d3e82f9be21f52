/*
 * Image helpers for attachments. They decode a stream into a detached bitmap, encode an image back
 * to a stream in a format chosen from a MIME type, check size limits and scale thumbnails. They
 * also check whether a parent record already has an attachment with a given file name.
 * GetThumbnail builds on StreamToImage, and ImageToStream builds on GetImageFormat.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DataLayer;

namespace HEAT.Attachments.Controllers
{
    public static partial class AttachsController
    {
        public static Image StreamToImage(Stream stream)
        {
            // Rewinds seekable streams so an earlier read does not leave the decoder mid-stream;
            // non-seekable streams are read from their current position.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            using (var source = Image.FromStream(stream))
            {
                // Copying into a new Bitmap lets the decoded source be disposed here; the caller
                // owns the returned bitmap.
                return new Bitmap(source);
            }
        }

        public static Stream ImageToStream(Image image, string mimeType)
        {
            var stream = new MemoryStream();
            image.Save(stream, GetImageFormat(mimeType));
            // Rewound so the caller reads the encoded bytes from the start; the caller owns and
            // disposes the stream.
            stream.Position = 0;
            return stream;
        }

        public static bool IsImageHasValidSize(uint sizeLimitKilobytes, Stream stream)
        {
            // The limit is in kilobytes of 1024 bytes and is widened to long before multiplying,
            // e.g. 500 allows up to 512000 bytes.
            return stream.Length <= (long)sizeLimitKilobytes * 1024;
        }

        public static Image GetThumbnail(int width, int height, Stream stream)
        {
            using (var source = StreamToImage(stream))
            {
                // The smaller ratio keeps the aspect ratio and fits both bounds; a 1000x500 image
                // into 200x200 gives min(0.2, 0.4) = 0.2 and a 200x100 thumbnail.
                var ratio = Math.Min((double)width / source.Width, (double)height / source.Height);
                // Images already within the bounds are copied at their own size rather than
                // enlarged.
                if (ratio >= 1)
                {
                    return new Bitmap(source);
                }
                // Truncation could give zero for very thin images, so each side is at least one
                // pixel.
                var thumbWidth = Math.Max(1, (int)(source.Width * ratio));
                var thumbHeight = Math.Max(1, (int)(source.Height * ratio));
                var thumb = new Bitmap(thumbWidth, thumbHeight);
                using (var graphics = Graphics.FromImage(thumb))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 0, 0, thumbWidth, thumbHeight);
                }
                return thumb;
            }
        }

        public static bool FileWithSameNameExists(string fileName, string parentId, ISessionContext context)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(parentId))
            {
                return false;
            }
            // Only the file-name part is compared, so a path such as dir\a.png matches an
            // attachment named a.png.
            var name = Path.GetFileName(fileName);
            using (var connection = new Connection(context))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddField("RecId");
                query.AddTable(AttachmentTable);
                query.AddWhere(r => r.tf["ParentLink_RecID"] == parentId);
                query.AddWhere(r => r.tf["ATTACHNAME"] == name);
                return query.Select(r => r.tf["RecId"].FetchString()).Any();
            }
        }

        private static ImageFormat GetImageFormat(string mimeType)
        {
            switch ((mimeType ?? string.Empty).ToLowerInvariant())
            {
                case "image/png":
                case "image/x-png":
                    return ImageFormat.Png;
                case "image/gif":
                    return ImageFormat.Gif;
                case "image/bmp":
                    return ImageFormat.Bmp;
                case "image/tiff":
                    return ImageFormat.Tiff;
                case "image/x-icon":
                    return ImageFormat.Icon;
                default:
                    // Unknown or missing MIME types encode as JPEG.
                    return ImageFormat.Jpeg;
            }
        }
    }
}
