/*
 * Lays images out in a diagonal cascade: each image after the first is shifted right and down by
 * one fifth of the previous image's width and height. CalculateSize walks these positions to find
 * the bounding size. CreateCollage repeats the same walk to draw each image with a border over a
 * filled background.
 */
using ServiceManager.CommonIntegration;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using DataLayer;
using System.Web;
using HEAT.Base;
using SaaS.WebUI.ThumbnailGenerator;

namespace SaaS.WebUI.ThumbnailGenerator.controllers
{
    public class DiagonalCollageStrategy: CollageLayoutStrategy
    {
        private Size CalculateSize(List<Image> Images)
        {
            Point lt = new Point(0, 0);
            // Images[0] is read unconditionally, so an empty list throws
            // ArgumentOutOfRangeException; a single image gives exactly its own size.
            Point rb = new Point(Images[0].Width, Images[0].Height);
            Size max = new Size(0, 0);

            for (int i = 1; i < Images.Count; i++)
            {
                // max is updated before each move, so it covers every earlier image, and the
                // return line adds the last one. Example with three 100x100 images: positions
                // (0,0), (20,20) and (40,40) give 140x140.
                max = new Size(System.Math.Max(max.Width, rb.X), System.Math.Max(max.Height, rb.Y));
                Image current = Images[i];

                int offsetH = (rb.X - lt.X) / 5;
                int offsetV = (rb.Y - lt.Y) / 5;


                lt.X += offsetH;
                lt.Y += offsetV;

                rb.X = lt.X + current.Width;
                rb.Y = lt.Y + current.Height;

                

            }

            return new Size(System.Math.Max(max.Width, rb.X), System.Math.Max(max.Height, rb.Y));
        }

        public override Image CreateCollage(List<Image> Images)
        {
            Size size = CalculateSize(Images);

            Bitmap collageImage = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(collageImage))
            {
                Brush BackgroundBrush = new SolidBrush(Color.FromArgb(0xF2, 0xF2, 0xF2));

                g.FillRectangle(BackgroundBrush, 0, 0, size.Width, size.Height);

                // The first image sits at the origin. Both loops must keep the same offset rule,
                // or images would fall outside the bitmap size computed above.
                g.DrawImage(Images[0], 0, 0);
                Pen pen = new Pen(Color.FromArgb(0xD0, 0xD0, 0xD0), 3);
                g.DrawRectangle(pen, 0, 0, Images[0].Width, Images[0].Height);
                


                Point lt = new Point(0, 0);
                Point rb = new Point(Images[0].Width, Images[0].Height);

                for (int i = 1; i < Images.Count; i++)
                {
                    Image current = Images[i];

                    int offsetH = (rb.X - lt.X) / 5;
                    int offsetV = (rb.Y - lt.Y) / 5;
                   

                    lt.X += offsetH;
                    lt.Y += offsetV;

                    rb.X = lt.X + current.Width;
                    rb.Y = lt.Y + current.Height;

                    

                    g.DrawImage(current, lt);
                    g.DrawRectangle(pen, lt.X, lt.Y, current.Width, current.Height);
                    
                }

                BackgroundBrush.Dispose();
                pen.Dispose();
            }

            return collageImage;
        }

    }
}
