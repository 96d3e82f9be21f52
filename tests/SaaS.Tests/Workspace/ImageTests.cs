/*
 * Saves images through ImageManagerController and reads Frs_def_images back. Saving twice under
 * one name must leave a single row holding the latest bytes, and an empty byte array must be
 * refused.
 */
using System;
using System.Linq;
using DataLayer;
using HEAT.ImageManager;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class ImageTests
	{
		[Fact]
		public void AnImageUploadedAgainReplacesTheOneOfItsName()
		{
			var session = WorkspaceSession.Admin();
			string name = "logo-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png";
			byte[] data = { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };

			ImageManagerController.SaveImage(name, new byte[] { 0x89, 0x50, 0x4e, 0x47, 9 }, session, true);
			// The second save under the same name replaces the first image rather than adding a
			// row.
			ImageManagerController.SaveImage(name, data, session, true);

			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_def_images");
				query.AddFields("Name", "ImageData");
				query.AddWhere(r => r.tf["Name"] == name);
				// Exactly one row, holding the second byte array; xUnit compares the arrays
				// element by element.
				Assert.Equal(new[] { data }, query.Select(r => r.tf["ImageData"].GetValue() as byte[]).ToArray());
			}
		}

		[Fact]
		public void AnEmptyImageIsRefused()
		{
			var session = WorkspaceSession.Admin();

			// A zero-length image throws an ArgumentException.
			Assert.Throws<ArgumentException>(() => ImageManagerController.SaveImage("empty.png", new byte[0], session, true));
		}
	}
}
