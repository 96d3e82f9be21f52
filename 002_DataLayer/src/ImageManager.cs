/*
 * Re-encodes a base64 image by decoding it into an Image, saving it to memory as PNG, and
 * returning the new bytes as base64.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace DataLayer
{
	public static class ImageManager
	{
		/// <summary>Method to compress a base 64 image.</summary>
		public static String Compress(String base64)
		{
			using var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(base64)));
			// Looks for a codec with MIME type image/png; if none is found, the else branch saves
			// with the plain PNG format instead.
			var jgpEncoder = ImageCodecInfo.GetImageDecoders().FirstOrDefault(a => a.MimeType == "image/png");
			if (jgpEncoder is not null)
			{
				using var qualityParam = new EncoderParameter(Encoder.Quality, (Byte)0);
				// The array is sized to one, which matches the single quality slot filled here.
				var encoderParams = new EncoderParameters(1) { Param = { [0] = qualityParam } };
				using var stream = new MemoryStream();
				img.Save(stream, jgpEncoder, encoderParams);
				return ToBase64(stream.ToArray());
			}
			else
			{
				using var stream = new MemoryStream();
				img.Save(stream, ImageFormat.Png);
				return ToBase64(stream.ToArray());
			}
		}

		private static String ToBase64(Byte[] array)
		{
			return Convert.ToBase64String(array);
		}
	}
}
