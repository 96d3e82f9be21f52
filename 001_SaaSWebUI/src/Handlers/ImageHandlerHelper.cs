/*
 * Turns image bytes into ready-to-serve images with System.Drawing. It decodes uploaded or stored
 * bytes, scales them to fit a requested box, maps MIME types to encoders and file names, and
 * detects formats from data. It also renders white placeholder PNGs, one with centered gray "No
 * image" text. ExtractSize and ExtractRequestImage read the current request; TransformImage,
 * ShowEmptyImage and ShowNoImage return PNG bytes. Text is drawn only through PlaceText while
 * TextLock is held.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using ServiceManager.Logging;

namespace SaaS.WebUI.handlers
{
    public static class ImageHandlerHelper
    {
        // Mono's System.Drawing (libgdiplus) lays text out with Pango, which is not thread-safe: two requests drawing text
        // at once end the process (SIGSEGV in libpangocairo), so text is drawn by one thread at a time
        public static readonly object TextLock = new object();

        /// <summary>
        /// Fits the image into reqSize, keeps its aspect ratio and returns PNG bytes; smaller
        /// images keep their own size and are never enlarged. Example: 400x200 into 100x100 gives
        /// widthScale 0.25 and heightScale 0.5, so the else branch keeps width 100, sets height to
        /// 200*0.25 = 50 and uses scale 0.25.
        /// </summary>
        public static byte[] TransformImage(byte[] data, Size reqSize)
        {
            var maxWidth  = reqSize.Width;
            var maxHeight = reqSize.Height;
            using (var origImg = ByteArrayToImage(data))
            using (var origBmp = new Bitmap(origImg))
            {
                var height    = maxHeight;
                var width     = maxWidth;
                float scale   = 1.0f;
                if ((origBmp.Width > maxWidth) || (origBmp.Height > maxHeight))
                {
                    float heightScale = (float)maxHeight / origBmp.Height;
                    float widthScale  = (float)maxWidth / origBmp.Width;
                    if (heightScale < widthScale)
                    {
                        width = (int)(origBmp.Width * heightScale);
                        scale = heightScale;
                    }
                    else
                    {
                        height = (int)(origBmp.Height * widthScale);
                        scale  = widthScale;
                    }
                }
                else
                {
                    // The image already fits, so the canvas takes its exact size and the scale
                    // stays 1.
                    maxWidth = origBmp.Width;
                    maxHeight = origBmp.Height;
                    width     = maxWidth;
                    height    = maxHeight;
                }
                using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                using (Graphics gr = Graphics.FromImage(bmp))
                {
                    Matrix mx = new Matrix();
                    mx.Scale(scale, scale, MatrixOrder.Append);
                    // The clip is set while the transform is still identity, so it covers the
                    // whole canvas in device pixels; the scale transform then shrinks the
                    // full-size drawing into it.
                    gr.SetClip(new Rectangle(0, 0, maxWidth, maxHeight));
                    gr.Transform = mx;
                    gr.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    gr.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    gr.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // The 24bpp canvas has no alpha, so transparent source pixels end up white
                    // over this fill.
                    gr.Clear(Color.White);
                    gr.DrawImage(origBmp, 0, 0, origBmp.Width, origBmp.Height);
                    MemoryStream ms = new MemoryStream();
                    bmp.Save(ms, ImageFormat.Png);
                    ms.Close();
                    origBmp.Dispose();
                    bmp.Dispose();
                    gr.Dispose();
                    // ToArray still works after the MemoryStream is closed.
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads the width and height query values, and widthM and heightM override them when
        /// positive; unparsable values count as 0. A size is returned only when both results are
        /// positive: width=200 with heightM=150 gives 200x150, while width=200 alone gives null.
        /// </summary>
        public static Size? ExtractSize(HttpContext context)
        {
            int width;
            int.TryParse(context.Request["width"], out width);
            int height;
            int.TryParse(context.Request["height"], out height);
            int widthM;
            int.TryParse(context.Request["widthM"], out widthM);
            int heightM;
            int.TryParse(context.Request["heightM"], out heightM);
            if(widthM > 0)
            {
                width = widthM;
            }
            if (heightM > 0)
            {
                height = heightM;
            }
            if (width > 0 && height > 0)
            {
                return new Size(width,height);
            }

            return null;
        }

        /// <summary>
        /// Takes only the first uploaded file and requires a content type containing "image". It
        /// checks the size, decodes the image and re-encodes it in the format its content type maps
        /// to, then returns the bytes and the posted MIME type. Each failure throws with a
        /// localized message.
        /// </summary>
        public static byte[] ExtractRequestImage(HttpContext context, out string mimeType)
        {
            HttpPostedFile file = context.Request.Files.Count > 0 ? context.Request.Files[0] : null;
            if (file == null || !file.ContentType.Contains("image"))
            {
                throw new Exception(S._S("There is no valid file uploaded."));
            }

            // IsImageHasValidSize also decodes the stream, so undecodable data throws there; its
            // limit is compared in whole kilobytes.
            if (file.ContentType.Contains("image") && !IsImageHasValidSize(256000u, file.InputStream))
            {
                throw new Exception(S._S("Image size has exceeded upload limit {0} kB.", 256000u));
            }

            using (Image image = Image.FromStream(file.InputStream))
            {
                mimeType = file.ContentType;
                return ImageToByteArray(image, GetFormatFromContentType(file.ContentType));
            }
        }

        /// <summary>
        /// Matches the lower-cased MIME type against unanchored patterns in the order png, gif,
        /// bmp, jpeg, so "image/x-png" maps to Png. A type matching none of them, such as
        /// "image/jpg", throws.
        /// </summary>
        public static ImageFormat GetFormatFromContentType(string type)
        {
            var regPng  = new Regex("image/.*?png");
            var regGif  = new Regex("image/.*?gif");
            var regBmp  = new Regex("image/.*?bmp");
            var regJpeg = new Regex("image/.*?jpeg");
            var lowercase = type.ToLower();
            if (regPng.IsMatch(lowercase))
            {
                return ImageFormat.Png;
            }
            if (regGif.IsMatch(lowercase))
            {
                return ImageFormat.Gif;
            }
            if (regBmp.IsMatch(lowercase))
            {
                return ImageFormat.Bmp;
            }
            if (regJpeg.IsMatch(lowercase))
            {
                return ImageFormat.Jpeg;
            }
            throw new Exception(string.Format("Unsupported content type '{0}'", type));
        }

        /// <summary>
        /// Uses the same matching as GetFormatFromContentType but falls back to a bare "abstract"
        /// instead of throwing.
        /// </summary>
        public static string GetAbstractFileName(string mimeType)
        {
            var regPng = new Regex("image/.*?png");
            var regGif = new Regex("image/.*?gif");
            var regBmp = new Regex("image/.*?bmp");
            var regJpeg = new Regex("image/.*?jpeg");
            var lowercase = mimeType.ToLower();
            if (regPng.IsMatch(lowercase))
            {
                return "abstract.png";
            }

            if (regGif.IsMatch(lowercase))
            {
                return "abstract.gif";
            }

            if (regBmp.IsMatch(lowercase))
            {
                return "abstract.bmp";
            }

            if (regJpeg.IsMatch(lowercase))
            {
                return "abstract.jpeg";
            }

            return "abstract";
        }

        public static byte[] ImageToByteArray(Image thumbnail, ImageFormat format)
        {
            using (var mem = new MemoryStream())
            {
                thumbnail.Save(mem, format);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// The stream is left open because an Image created by Image.FromStream needs its stream
        /// for as long as the image is used.
        /// </summary>
        static Image ByteArrayToImage(byte[] byteArrayIn)
        {
            MemoryStream ms = new MemoryStream(byteArrayIn);
            return Image.FromStream(ms);
        }


        /// <summary>
        /// Decodes and discards the image only to validate it. It then compares the stream length
        /// divided by 1024 with maxSize; integer division means 1,023 bytes count as 0 kB.
        /// </summary>
        static bool IsImageHasValidSize(uint maxSize, Stream imgStream)
		{
            Image.FromStream(imgStream).Dispose();
            return (imgStream.Length/1024 <= maxSize);
        }

        /// <summary>
        /// Detects the format from the decoded image's RawFormat rather than any declared type;
        /// formats other than BMP, PNG, JPEG and GIF return application/octet-stream.
        /// </summary>
        public static string GetContentTypeByData(byte[] fileData)
        {
            MemoryStream ms = new MemoryStream(fileData);
            ImageFormat format;
            using (Image img = Image.FromStream(ms))
            {
                format = img.RawFormat;
            }
            if(format.Equals(ImageFormat.Bmp))
            {
                return "image/bmp";
            }
            if (format.Equals(ImageFormat.Png))
            {
                return "image/png";
            }
            if (format.Equals(ImageFormat.Jpeg))
            {
                return "image/jpeg";
            }
            if(format.Equals(ImageFormat.Gif))
            {
                return "image/gif";
            }
            return "application/octet-stream";
        }

        /// <summary>
        /// Returns a plain white PNG of the requested size, or 100x100 when no size is given.
        /// </summary>
        public static byte[] ShowEmptyImage(Size? requiredSize)
        {
            var width = 100;
            var height = 100;
            if(requiredSize != null)
            {
                width = requiredSize.Value.Width;
                height = requiredSize.Value.Height;
            }
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (var gfx = Graphics.FromImage(bitmap))
            {
                gfx.Clear(Color.White);
                var ms = new MemoryStream();
                bitmap.Save(ms, ImageFormat.Png);
                ms.Close();

                bitmap.Dispose();
                gfx.Dispose();

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Picks a Tahoma size at which the text fits the full width and half the height, then
        /// draws it in gray, centered in the box. A first estimate scales 10 pt by the box-to-text
        /// ratio of one branch, minus 0.05. The loop then steps down by 0.05 until a measurement
        /// fits. Callers must hold TextLock, as ShowNoImage does.
        /// </summary>
        public static void PlaceText(string text, Graphics graphics, int width, int height)
        {
            string fontFamily = "Tahoma";
            float fontSize = 10f;
            SizeF size = MeasureText(graphics, text, fontFamily, fontSize);
            bool calc = true;
            // Example: at 10 pt the text measures 50x12 in a 100x100 box. 24/100 = 0.24 is not
            // above 50/100 = 0.5, so the else branch gives 10*100/24 - 0.05 ≈ 41.62.
            if ((((size.Height * 2) / height) > (size.Width / width)))
            {
                fontSize = ((fontSize * width) / size.Width) - 0.05f;
            }
            else
            {
                fontSize = ((fontSize * height) / (size.Height * 2)) - 0.05f;
            }
            calc = true;
            size = MeasureText(graphics, text, fontFamily, fontSize);
            while (calc)
            {
                // The size drops before the check, so the loop ends 0.05 below the size whose
                // measurement fit, and the font created below is a further 0.05 smaller.
                fontSize -= 0.05f;
                if (size.Height > height / 2 || size.Width > width)
                {
                    size = MeasureText(graphics, text, fontFamily, fontSize);
                }
                else
                {
                    calc = false;
                }
            }
            size = MeasureText(graphics, text, fontFamily, fontSize);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using (var font = new Font(fontFamily, fontSize - 0.05f))
            {
                graphics.DrawString(text, font, Brushes.Gray, new RectangleF((width - size.Width) / 2, (height - size.Height) / 2, size.Width, size.Height));
            }
        }

        private static SizeF MeasureText(Graphics graphics, string text, string fontFamily, float fontSize)
        {
            using (var font = new Font(fontFamily, fontSize))
            {
                return graphics.MeasureString(text, font);
            }
        }

        /// <summary>
        /// Same as ShowEmptyImage plus the localized "No image" text, drawn while holding TextLock.
        /// </summary>
        public static byte[] ShowNoImage(Size? requiredSize)
        {
            var width = 100;
            var height = 100;
            if (requiredSize != null)
            {
                width = requiredSize.Value.Width;
                height = requiredSize.Value.Height;
            }
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (var gfx = Graphics.FromImage(bitmap))
            {
                gfx.Clear(Color.White);
                lock (TextLock) PlaceText(S._S("No image"), gfx, width, height);
                var ms = new MemoryStream();
                bitmap.Save(ms, ImageFormat.Png);
                ms.Close();

                bitmap.Dispose();
                gfx.Dispose();

                return ms.ToArray();
            }
        }
    }
}
