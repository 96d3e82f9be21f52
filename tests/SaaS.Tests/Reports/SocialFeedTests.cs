/*
 * Drives the Social IT feed API as the seeded admin. It posts conversations and comments through
 * FeedController and reads them back, filtered and paged, through FeedController and FeedHelper.
 * The photo tests store a PNG in session blob storage or post it as a multipart form to
 * UploadProfilePhotoHandler. They then read the employee's photo revision and name back, and scale
 * the photo through DownloadProfilePhotoHandler. Both handlers need a System.Web context, which is
 * built by hand from a SimpleWorkerRequest whose body is assembled in memory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using DataLayer;
using HEAT.ServiceHelpers.SocialIT;
using MetaDataDefinition;
using SaaS.Tests.Admin;
using SaaS.WebUI;
using SaaS.WebUI.SocialIT;
using Xunit;

namespace SaaS.Tests.Reports
{
	// Social IT feeds and their comments (FeedsService AddFeed, GetComments, GetAllParentFeeds), profile photos
	public class SocialFeedTests
	{
		[Fact]
		public void ACommentIsReadBackUnderItsFeed()
		{
			var session = AdminSession.Admin();

			// The stored message keeps the bold markup and loses the script element, as the first
			// assertion shows.
			var feed = FeedController.InsertFeed(session, "The mail server moves <b>tonight</b><script>x()</script>", null, "c1", null);
			// Passing the first feed's RecId as the parent makes this post a comment under it and
			// not a new conversation.
			FeedController.InsertFeed(session, "Which hours exactly?", feed.RecId, "c1", null);

			Assert.Equal("The mail server moves <b>tonight</b>", feed.Message);
			Assert.Equal("Admin", feed.PostedById);
			var comments = FeedHelper.GetChildFeedsByParentId(session, 10, null, null, feed.RecId, false);
			Assert.Equal(new[] { "Which hours exactly?" }, comments.Select(c => c.Message));
			// An unknown parent id gives an empty list, not an error.
			Assert.Empty(FeedHelper.GetChildFeedsByParentId(session, 10, null, null, "NoSuchFeed", false));
			// An unknown record id is expected to throw ArgumentException.
			Assert.Throws<System.ArgumentException>(() => FeedHelper.OnNewFeedCreatedOutside(session, "NoSuchRecord"));
		}

		[Fact]
		public void ConversationsListNewestActivityFirstAndFilterBySearchPosterAndTeam()
		{
			var session = AdminSession.Admin();
			// A tag unique to this run, so the full-text searches below match only this test's
			// posts.
			string tag = "w8" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Admin is in the team Service Desk (04-business.sql); the comment makes the first conversation the newest
			var first = FeedController.InsertFeed(session, "Printer jammed " + tag, null, "c1", "[\"Virtual:Team:Service Desk\"]");
			// The pauses keep the creation times apart, so the newest-first order cannot tie.
			System.Threading.Thread.Sleep(20);
			var second = FeedController.InsertFeed(session, "VPN slow " + tag, null, "c1", "");
			System.Threading.Thread.Sleep(20);
			FeedController.InsertFeed(session, "Cleared the tray " + tag, first.RecId, "c1", null);

			// A page size of 2 with an empty filter returns the two most recent conversations.
			// This assumes no other feeds are posted meanwhile.
			var newest = FeedController.GetParentFeedsByFilter(session, 2, null, null, new FeedFilter());
			Assert.Equal(new[] { first.RecId, second.RecId }, newest.data.Select(f => f.RecId));
			// Only the first conversation has a comment, so the counts are 1 and 0.
			Assert.Equal(new[] { 1, 0 }, newest.data.Select(f => f.CommentsCount));
			// The tag matches both conversations, but the page holds one, so moreDataExist must be
			// true.
			var page = FeedController.GetParentFeedsByFilter(session, 1, null, null, new FeedFilter { FullTextIndexSearch = tag });
			Assert.Equal(first.RecId, page.data.Single().RecId);
			Assert.True(page.moreDataExist);
			// "tray" occurs only in the comment, so the search also finds a conversation through
			// the text of its comments.
			Assert.Equal(first.RecId, FeedController.GetParentFeedsByFilter(session, 10, null, null, new FeedFilter { FullTextIndexSearch = "tray " + tag }).data.Single().RecId);
			// Only the first conversation was posted to a team, so ByMyTeams leaves out the second
			// one.
			Assert.Equal(first.RecId, FeedController.GetParentFeedsByFilter(session, 10, null, null, new FeedFilter { FullTextIndexSearch = tag, ByMyTeams = true }).data.Single().RecId);
			// Every post here is by Admin, so filtering on User1 as poster leaves nothing.
			Assert.Empty(FeedController.GetParentFeedsByFilter(session, 10, null, null, new FeedFilter { FullTextIndexSearch = tag, ByLoginID = "User1" }).data);
		}

		[Fact]
		public void AnUploadedPictureBecomesTheEmployeePhotoThatASelfServiceUserMayNotChange()
		{
			var session = AdminSession.Admin();
			byte[] png;
			using (var bitmap = new Bitmap(8, 8))
			using (var stream = new MemoryStream())
			{
				// The bitmap is filled with one colour, so any scaled copy keeps that colour at
				// its centre.
				using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.FromArgb(20, 60, 210));
				bitmap.Save(stream, ImageFormat.Png);
				png = stream.ToArray();
			}
			string storageId = Guid.NewGuid().ToString("N").ToUpperInvariant();
			using (var conn = new Connection(session))
			{
				// The PNG goes to session blob storage under the admin's session id, and
				// UpdateUserPicture takes it from there by storageId.
				var insert = new Insert("Frs_ops_session_blob_storage") { Connection = conn };
				insert.SetValue("Id", storageId);
				insert.SetValue("SessionId", session.SessionId());
				insert.SetValue("Type", "image/png");
				insert.SetValue("Data", png);
				insert.Execute();
			}
			// The profile is read before the update, to give the revision the new one is checked
			// against.
			var profile = FeedController.GetProfileForSocial(session);

			string revision = FeedController.UpdateUserPicture(session, storageId);

			// The revision counts up modulo 100: 5 becomes 6, and 99 becomes 0.
			Assert.Equal(((profile.EmployeePhotoRevision + 1) % 100).ToString(), revision);
			Assert.Equal(revision, FeedController.GetProfileForSocial(session).EmployeePhotoRevision.ToString());
			// as DownloadProfilePhotoHandler.ashx?id=... reads it for a feed: scaled to 45 x 45
			var context = SystemWebContext.Create("http://localhost/SocialIT/DownloadProfilePhotoHandler.ashx", "", TextWriter.Null);
			context.Items[ContextConst.SessionContext] = session;
			// Reflection's Invoke writes out and ref results back into the argument array, so the
			// two trailing nulls receive the photo bytes (args[4]) and its content type (args[5]).
			var args = new object[] { context, profile.RecID, new Size(45, 45), short.Parse(revision), null, null };
			typeof(DownloadProfilePhotoHandler).GetMethod("GetProfilePhoto", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new DownloadProfilePhotoHandler(), args);
			Assert.Equal("image/png", args[5]);
			using (var photo = new Bitmap(new MemoryStream((byte[])args[4])))
			{
				Assert.Equal(45, photo.Width);
				// (22, 22) is the centre pixel of the 45 x 45 result.
				Assert.Equal(Color.FromArgb(20, 60, 210).ToArgb(), photo.GetPixel(22, 22).ToArgb());
			}

			// the SelfService role reads employees but updates no field of them (03-metadata.sql)
			var selfService = new SessionContext(new SessionInfo(AdminSession.TenantId, session.SessionId(), "User1", new SecondaryKeyInfo { Role = "SelfService" }));
			// Assert.Throws needs the exact type System.Exception, not a subclass.
			var refused = Assert.Throws<Exception>(() => FeedController.UpdateUserPicture(selfService, storageId));
			Assert.Equal("You are not allowed to change the picture.", refused.Message);
		}

		[Fact]
		public void AnUploadOfAnotherTypeThanAPictureKeepsTheEmployeePhoto()
		{
			var session = AdminSession.Admin();
			byte[] png;
			using (var bitmap = new Bitmap(8, 8))
			using (var stream = new MemoryStream())
			{
				bitmap.Save(stream, ImageFormat.Png);
				png = stream.ToArray();
			}
			// This test uses the admin employee's own profile RecId as the upload target.
			string recId = FeedController.GetProfileForSocial(session).RecID;

			Assert.Equal("{'success':true}", UploadPhoto(session, "recId=" + recId + "&photoName=kept.png&updateFields=photo", "image/png", png));
			// The second upload names the current photo but arrives as application/octet-stream.
			// The handler still answers success, and the assertion below expects the stored name
			// to stay kept.png.
			Assert.Equal("{'success':true}", UploadPhoto(session, "recId=" + recId + "&photoName=other.png&currentPhotoName=kept.png&updateFields=photo", "application/octet-stream", png));

			Assert.Equal("kept.png", FeedController.GetProfileForSocial(session).EmployeePhotoName);
		}

		// as a browser posts the form of UploadProfilePhotoHandler.ashx: its fields and the file "photo"
		private static string UploadPhoto(SessionContext session, string fields, string contentType, byte[] file)
		{
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Walks up from the test binaries' directory to the first ancestor holding
			// 001_SaaSWebUI. If no ancestor holds it, root becomes null and the loop throws.
			while (!Directory.Exists(Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			SystemWebContext.Create("http://localhost/", "", TextWriter.Null);
			// System.Web reads the application's physical and virtual paths from these AppDomain
			// entries. The finally block clears them, so later tests don't inherit them.
			AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			var output = new StringWriter();
			// The context is built over the custom worker request, so the handler parses the
			// in-memory multipart body as the posted form.
			var context = new System.Web.HttpContext(new PhotoUpload(fields, contentType, file, output));
			context.Items[ContextConst.SessionContext] = session;
			System.Web.HttpContext.Current = context;
			try
			{
				new UploadProfilePhotoHandler().ProcessRequest(context);
				// Flushing pushes the response into the StringWriter before its text is read.
				context.Response.Flush();
				return output.ToString();
			}
			finally
			{
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
		}

		/// <summary>
		/// A POST request built in memory: form fields and one file part, handed to System.Web as a
		/// preloaded body with matching Content-Length and Content-Type headers.
		/// </summary>
		private class PhotoUpload : System.Web.Hosting.SimpleWorkerRequest
		{
			/// <summary>
			/// Parts are opened with "--" plus this boundary and closed with "--" after it, as
			/// multipart/form-data requires.
			/// </summary>
			private const string Boundary = "----upload";
			private readonly byte[] _body;

			public PhotoUpload(string fields, string contentType, byte[] file, TextWriter output)
				: base("SocialIT/UploadProfilePhotoHandler.ashx", "", output)
			{
				// Each "name=value" pair becomes one form part; for example,
				// "recId=X&photoName=kept.png" gives two parts. Only the text between the first
				// and second '=' is kept, so a value must contain neither '=' nor '&'.
				var text = string.Concat(fields.Split('&').Select(f => "--" + Boundary + "\r\nContent-Disposition: form-data; name=\"" + f.Split('=')[0] + "\"\r\n\r\n" + f.Split('=')[1] + "\r\n"));
				var head = System.Text.Encoding.UTF8.GetBytes(text + "--" + Boundary + "\r\nContent-Disposition: form-data; name=\"photo\"; filename=\"photo.png\"\r\nContent-Type: " + contentType + "\r\n\r\n");
				// The file bytes are copied between the text parts unchanged, then the closing
				// boundary ends the body.
				_body = head.Concat(file).Concat(System.Text.Encoding.UTF8.GetBytes("\r\n--" + Boundary + "--\r\n")).ToArray();
			}

			public override string GetHttpVerbName() => "POST";

			public override byte[] GetPreloadedEntityBody() => _body;

			/// <summary>
			/// The whole body is preloaded, so System.Web never asks the worker request to read
			/// more.
			/// </summary>
			public override bool IsEntireEntityBodyIsPreloaded() => true;

			/// <summary>
			/// Only Content-Length and Content-Type are answered; every other known header is null.
			/// The content type carries the same boundary that the body uses.
			/// </summary>
			public override string GetKnownRequestHeader(int index) => index == HeaderContentLength ? _body.Length.ToString() : index == HeaderContentType ? "multipart/form-data; boundary=" + Boundary : null;
		}
	}
}
