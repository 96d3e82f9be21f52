/*
 * Stores, reads, lists and deletes attachments through AttachmentsController, and checks the rule
 * that only allowed file extensions may be uploaded. Every upload goes to the database and hangs
 * off one seeded incident. The extension tests add and remove entries through
 * AttachExtensionsController. The last test runs the service catalog's upload handler
 * asynchronously and reads what it wrote.
 */
using System.IO;
using System.Text;
using DataLayer;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class AttachmentTests
	{
		private const string SeededIncident = "50B079B08A39BD7FF7F964E9E32FAFF3";
		/// <summary>
		/// Shared configuration that stores attachment bodies in the database rather than
		/// elsewhere.
		/// </summary>
		private static readonly AttachmentsConfiguration InDatabase = new AttachmentsConfiguration { SaveType = AttachmentsSaveType.Database };

		[Fact]
		public void AnUploadedFileIsKeptWithItsIncidentAndReadBack()
		{
			var session = WorkspaceSession.Admin();
			var attachment = new AttachmentEntity { SessionContext = session };

			// Returns the new attachment's id; the last two arguments link it to the incident and
			// its object type.
			string id = AttachmentsController.InsertAttachment(attachment, InDatabase, null, "notes.txt", "localhost",
				new MemoryStream(Encoding.UTF8.GetBytes("printer jams on tray 2")), SeededIncident, "Incident#");

			using (var connection = new Connection(session))
			{
				var stored = AttachmentsController.GetAttachmentById(connection, id);
				Assert.Equal("notes.txt", stored.Name);
				// The text is plain ASCII, so its UTF-8 length is its character count: 22 bytes.
				Assert.Equal(22, stored.ContentLength);
				Assert.Equal("printer jams on tray 2", Encoding.UTF8.GetString(AttachmentsController.ReadAttachmentBody(stored, InDatabase, connection)));
				// The attachment must also appear when attachments are listed by their parent
				// link.
				Assert.Contains(AttachmentsController.GetAttachments(connection, r => r.tf["ParentLink_RecID"] == SeededIncident), a => a.ID == id);

				AttachmentsController.DeleteAttachment(connection, InDatabase, id);
				// After deletion the lookup answers null instead of throwing.
				Assert.Null(AttachmentsController.GetAttachmentById(connection, id));
			}
		}

		[Fact]
		public void AnAllowedExtensionIsKeptOnceWithoutItsDotAndRemovedAgain()
		{
			// AdminAPI.asmx Add/Remove/LoadAllowedAttachExtensions
			var session = WorkspaceSession.Admin();
			var admin = new SaaS.WebUI.src.AttachExtensionsController(session);
			admin.AddAllowedAttachExtensions(".V16Z", session);
			// ".V16Z" and "v16z" name the same extension, so the dot is dropped, the case is
			// lowered, and the second add leaves a single entry.
			admin.AddAllowedAttachExtensions("v16z", session);

			Assert.Single(admin.LoadAllowedAttachExtensions(), e => e == "v16z");
			// Removal matches without regard to case, so "V16Z" takes out the stored "v16z".
			admin.RemoveAllowedAttachExtensions("V16Z", session);
			Assert.DoesNotContain("v16z", admin.LoadAllowedAttachExtensions());
		}

		[Fact]
		public void AFileWithARestrictedExtensionIsRefused()
		{
			var session = WorkspaceSession.Admin();

			// With the default extension list, .exe is refused by an AttachmentUserException
			// before anything is stored.
			Assert.Throws<AttachmentUserException>(() => AttachmentsController.InsertAttachment(new AttachmentEntity { SessionContext = session }, InDatabase, null,
				"setup.exe", "localhost", new MemoryStream(new byte[] { 0x4d, 0x5a }), SeededIncident, "Incident#"));
		}

		[Fact]
		public void TheExtensionsAnAdministratorAllowsAreTheOnlyOnesStored()
		{
			var session = WorkspaceSession.Admin();
			var admin = new SaaS.WebUI.src.AttachExtensionsController(session);
			admin.AddAllowedAttachExtensions("v16z", session);
			admin.AddAllowedAttachExtensions("exe", session);
			// The finally block removes both extensions again, so later tests see the default
			// list.
			try
			{
				// The check ignores case, so "settings.V16Z" matches the stored "v16z".
				Assert.True(AttachmentsController.ValidateAttachmentType("settings.V16Z", session));
				Assert.True(AttachmentsController.ValidateAttachmentType("setup.exe", session));
				// Once the administrator's list is in force, even .txt is refused, and the message
				// names the file.
				Assert.Equal("notes.txt has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload.",
					Assert.Throws<AttachmentUserException>(() => AttachmentsController.InsertAttachment(new AttachmentEntity { SessionContext = session }, InDatabase, null,
						"notes.txt", "localhost", new MemoryStream(new byte[] { 0x41 }), SeededIncident, "Incident#")).Message);
			}
			finally
			{
				admin.RemoveAllowedAttachExtensions("v16z", session);
				admin.RemoveAllowedAttachExtensions("exe", session);
			}

			// the admin UI's image upload names its object by id only (UploadAttachmentHandlers)
			string id = AttachmentsController.InsertAttachment(new AttachmentEntity { SessionContext = session }, InDatabase, null, "logo.png", "localhost",
				new MemoryStream(new byte[] { 0x89, 0x50 }), SeededIncident, string.Empty);
			using (var connection = new Connection(session))
			{
				Assert.Equal("logo.png", AttachmentsController.GetAttachmentById(connection, id).Name);
				AttachmentsController.DeleteAttachment(connection, InDatabase, id);
			}
		}

		// the service catalog's icon upload (SaaS/ServiceCatalog/Handlers/UploadAttachment.ashx) of an offering without a file answers an empty list
		[Fact]
		public void AnOfferingIconUploadWithoutAFileAnswersAnEmptyList()
		{
			var output = new StringWriter();
			// The query string names the offering, but the request carries no uploaded file.
			var context = SystemWebContext.Create("http://localhost/SaaS/ServiceCatalog/Handlers/UploadAttachment.ashx", "objectId=5E000000000000000000000000000001", output);

			var result = new SaaS.ServiceCatalog.Handlers.UploadAttachment().BeginProcessRequest(context, r => { }, null);

			// The callback does nothing; the test waits up to 30 seconds on the handle and fails
			// if the handler has not finished by then.
			Assert.True(result.AsyncWaitHandle.WaitOne(30000));
			// Flushing pushes the buffered response into the StringWriter before it is read.
			context.Response.Flush();
			Assert.Equal("{attachments:[]}", output.ToString());
		}
	}
}
