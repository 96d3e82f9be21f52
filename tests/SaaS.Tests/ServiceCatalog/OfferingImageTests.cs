/*
 * Stores an attachment for an offering in the database and checks that GetImageBytesById returns
 * its bytes with a MIME type, and null for an id with no attachment. The local Read function is
 * passed in as the body reader and opens its own connection on each call.
 */
using System.IO;
using DataLayer;
using SaaS.Tests.Workspace;
using Xunit;
using CatalogAttachments = HEAT.ServiceCatalog.Controllers.AttachmentController;

namespace SaaS.Tests.ServiceCatalog
{
	// an offering's image by its attachment id (Integration ServiceCatalog.asmx GetImageById)
	public class OfferingImageTests
	{
		/// <summary>
		/// Used both to insert and to read the body, so the body is looked up where it was stored.
		/// </summary>
		private static readonly AttachmentsConfiguration InDatabase = new AttachmentsConfiguration { SaveType = AttachmentsSaveType.Database };

		[Fact]
		public void TheImageComesWithItsTypeAndAnUnknownIdWithNothing()
		{
			var session = WorkspaceSession.Admin();
			byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
			string id = AttachmentsController.InsertAttachment(new AttachmentEntity { SessionContext = session }, InDatabase, null, "offering.png", "localhost",
				new MemoryStream(png), "5E000000000000000000000000000001", "ServiceReqTemplate#");

			// Only the context and attachment id are used; the name and type parameters are there
			// to fit the reader's signature.
			byte[] Read(ISessionContext context, string attachmentId, string name, string type)
			{
				using (var connection = new Connection(context))
					return AttachmentsController.ReadAttachmentBody(AttachmentsController.GetAttachmentById(connection, attachmentId), InDatabase, connection);
			}

			Assert.Equal(png, CatalogAttachments.GetImageBytesById(id, out string mimeType, session, Read));
			Assert.Equal("image/png", mimeType);
			Assert.Null(CatalogAttachments.GetImageBytesById("00000000000000000000000000000000", out mimeType, session, Read));
		}
	}
}
