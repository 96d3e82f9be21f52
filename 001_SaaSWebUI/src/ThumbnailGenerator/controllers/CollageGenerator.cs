/*
 * Combines several encoded images into one PNG collage. The constructor picks the layout strategy.
 * GetCollageImage decodes every byte array, hands the images to that strategy and encodes the
 * composed image as PNG bytes.
 */
using ServiceManager.CommonIntegration;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DataLayer;
using System.Web;
using HEAT.Base;
using SaaS.WebUI.ThumbnailGenerator;


namespace SaaS.WebUI.ThumbnailGenerator.controllers
{
    public class CollageGenerator
    {
        private CollageLayoutStrategy layoutStrategy = null;

        public CollageGenerator(CollageLayout layout)
        {
            // Diagonal is the only layout mapped to a strategy; any other value leaves
            // layoutStrategy null.
            if (layout == CollageLayout.Diagonal)
            {
                layoutStrategy = new DiagonalCollageStrategy();
            }
        }


        public byte[] GetCollageImage(List<byte[]> RawImages)
        {
            byte[] resultImage = null;
            List<Image> Images = new List<Image>();
            List<MemoryStream> sourceStreams = new List<MemoryStream>();
            try
            {
            foreach (byte[] rawImage in RawImages)
            {
                // Each source stream stays open in sourceStreams, because an image read with
                // Image.FromStream needs its stream for its whole lifetime.
                MemoryStream ms = new MemoryStream(rawImage);
                sourceStreams.Add(ms);
                {
                    Image img = Image.FromStream(ms);
                    Images.Add(img);

                }
            }

            using (MemoryStream ms = new MemoryStream())
            {
                using (Image img = layoutStrategy.CreateCollage(Images))
                {
                    img.Save(ms, ImageFormat.Png);

                }
                resultImage = ms.ToArray();
            }
            }
            finally
            {
                // Runs even when decoding or drawing throws, and disposes the images before the
                // streams they were read from.
                foreach (Image image in Images)
                {
                    image.Dispose();
                }
                foreach (MemoryStream stream in sourceStreams)
                {
                    stream.Dispose();
                }
            }
            return resultImage;
        }
    }
}
