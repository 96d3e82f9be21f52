/*
 * Resizes encoded images for thumbnails. FitToMaxSize shrinks an image to fit within its maximum
 * size, then centers it on a background canvas if it is below the minimum size. Proportional
 * scales by a percentage. A changed image is returned as PNG bytes; otherwise the input array is
 * returned as is.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace SaaS.WebUI.ThumbnailGenerator
{
	public static class Zoomer
	{
		public static byte[] ApplyZoom(byte[] image, ZoomInfo zoomInfo)
		{
			// The maximum-size mode runs only when both maximum dimensions are positive.
			if (zoomInfo.ZoomType == ZoomType.FitToMaxSize && zoomInfo.MaxHeight > 0 && zoomInfo.MaxWidth > 0)
			{
				using (var msSource = new MemoryStream(image))
				{
					using (var msOut = new MemoryStream())
					{
						using (Image source = Image.FromStream(msSource))
						{
							bool needToBeNarrowed = NeedToBeNarrowed(source, zoomInfo);
							bool needToBeEnlarged = NeedToBeEnlarged(source, zoomInfo);

							if (!needToBeNarrowed && !needToBeEnlarged)
								{
								// do nothing
								return image;
								}
							else
							{
								Image cursrc = source;
								Image Narrowed = null;
								Image Enlarged = null;

								if (needToBeNarrowed)
									{
									// The percentage is truncated per axis, and the smaller one
									// keeps the aspect ratio; 800x400 into 200x200 gives 25 and
									// 50, so 25% yields 200x100.
									int piXs = (int)(Math.Truncate((Decimal)zoomInfo.MaxWidth * 100 / source.Width));
									int piYs = (int)(Math.Truncate((Decimal)zoomInfo.MaxHeight * 100 / source.Height));

									Narrowed = GetZoomedBitmap(cursrc, Math.Min(piXs, piYs));
									cursrc = Narrowed;
									// Enlarging is rechecked after shrinking; the 200x100 result
									// with MinHeight 150 still needs a 200x150 canvas.
									needToBeEnlarged = NeedToBeEnlarged(cursrc, zoomInfo);
									}

								if (needToBeEnlarged)
								{
									Enlarged = GetEnlargedBitmap(cursrc, Math.Max(cursrc.Width, zoomInfo.MinWidth), Math.Max(cursrc.Height, zoomInfo.MinHeight), zoomInfo.Background);
									cursrc = Enlarged;
									}

								cursrc.Save(msOut, ImageFormat.Png);

								if (Narrowed != null)
									{
									Narrowed.Dispose();
									Narrowed = null;
									}
								if (Enlarged != null)
									{
									Enlarged.Dispose();
									Enlarged = null;
									}
								}
							}
						return msOut.ToArray();
					} 
				} 
			} 
			// Only zoom values from 1 to 99 apply, so this path only shrinks; 50 turns 800x400
			// into 400x200.
			if (zoomInfo.ZoomType == ZoomType.Proportional && zoomInfo.Zoom > 0 && zoomInfo.Zoom < 100)
			{
				using (var msSource = new MemoryStream(image))
				{
					using (var msOut = new MemoryStream())
					{
						using (Image source = Image.FromStream(msSource))
						{
							using (Image pic = GetZoomedBitmap(source, zoomInfo.Zoom))
							{
								pic.Save(msOut, ImageFormat.Png);
							}
						}
						return msOut.ToArray();
					} 
				} 
			} 
			return image;
		} 

		static bool NeedToBeNarrowed(Image source, ZoomInfo zoomInfo)
		{
			if (source.Width <= zoomInfo.MaxWidth && source.Height <= zoomInfo.MaxHeight)
			{
				return false;
			}
			return true;
		}

		static bool NeedToBeEnlarged(Image source, ZoomInfo zoomInfo)
		{
			if (source.Width < zoomInfo.MinWidth || source.Height < zoomInfo.MinHeight)
			{
				return true;
			}
			return false;
		}

		static Image GetZoomedBitmap(Image source, int Zoom)
		{
			// Each side is at least 1 pixel, so tiny percentages still give a valid bitmap.
			int iwidth = Math.Max(1, (int)(Math.Truncate(source.Width * Zoom / 100.0)));
			int iheight = Math.Max(1, (int)(Math.Truncate(source.Height * Zoom / 100.0)));

			Image res = new Bitmap(iwidth, iheight);
			using (Graphics g = Graphics.FromImage(res))
			{
				Rectangle cropRect = new Rectangle(new Point(0, 0), source.Size);
				Rectangle destRect = new Rectangle(new Point(0, 0), res.Size);
				g.DrawImage(source, destRect, cropRect, GraphicsUnit.Pixel);
			}
			return res;
		}

		/// <summary>
		/// The canvas is the requested size and the image is drawn unscaled and centered; 200x100
		/// on 200x150 starts at y=25.
		/// </summary>
		static Image GetEnlargedBitmap(Image source, int Width, int Height, string Background)
		{
			Image res = new Bitmap(Width, Height);
			Color bcolor = Color.White;
			if (!string.IsNullOrEmpty(Background))
				{
					try
					{
						// An unparseable color string leaves the background white.
						bcolor = ColorTranslator.FromHtml(Background);
					} catch
					{
					}
				}
			using (Graphics g = Graphics.FromImage(res))
			{
				using (Brush br = new SolidBrush(bcolor))
				{
					g.FillRectangle(br, 0, 0, Width, Height);
				}

				int startX = (Width - source.Width) / 2;
				int startY = (Height - source.Height) / 2;

				Rectangle cropRect = new Rectangle(new Point(0, 0), source.Size);
				Rectangle destRect = new Rectangle(new Point(startX, startY), source.Size);
				g.DrawImage(source, destRect, cropRect, GraphicsUnit.Pixel);
			};
			return res;
		}
	} 
}
