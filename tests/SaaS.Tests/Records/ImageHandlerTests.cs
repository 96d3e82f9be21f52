using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SaaS.WebUI.handlers;
using Xunit;

namespace SaaS.Tests.Records
{
	/// <summary>
	/// Images: the "No image" picture that BusinessObjectImageHandler answers for an image field without an image, drawn
	/// for many requests at once (Mono's System.Drawing lays its text out with Pango, which two threads at once crash).
	/// </summary>
	public class ImageHandlerTests
	{
		[Fact]
		public void TheNoImagePictureIsDrawnForManyRequestsAtOnce()
		{
			var sizes = Enumerable.Range(0, 48).Select(i => new Size(40 + i, 20 + i % 5)).ToArray();
			var pictures = new byte[sizes.Length][];
			Parallel.For(0, sizes.Length, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => pictures[i] = ImageHandlerHelper.ShowNoImage(sizes[i]));

			for (int i = 0; i < sizes.Length; i++)
			{
				using (var image = Image.FromStream(new MemoryStream(pictures[i])))
					Assert.Equal(sizes[i], image.Size);
			}
		}
	}
}
