/*
 * Inserts an attachment and a parameter whose value is the file's name, both under a new request
 * id, deletes the attachment through the catalog AttachmentController and checks that the
 * parameter's value is cleared. A second delete of the same attachment is expected to throw
 * ArgumentException, which shows the attachment record is gone.
 */
using System;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Controllers;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	// an attachment taken off a request (ServiceSubscription.asmx DeleteAtachmentFromRequest)
	public class RequestAttachmentTests
	{
		private readonly ISessionContext _context = SaaS.Tests.Admin.AdminSession.Admin();

		[Fact]
		public void TheRequestsAttachmentAndTheParameterNamingItGo()
		{
			// the start's farm management (Global.Application_Start), which holds the attachments configuration
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// No request record is created; the attachment and the parameter are tied to this id
			// only through ParentLink_RecID.
			var request = ODB.NewGuid();
			var attachment = ODB.NewGuid();
			using (var connection = new Connection(_context))
			{
				var file = new Insert("Attachment") { Connection = connection };
				file.SetValue("RecId", attachment);
				file.SetValue("AttachName", "spec.pdf");
				file.SetValue("ParentLink_RecID", request);
				file.SetValue("ParentLink_Category", "ServiceReq");
				file.Execute();
				var parameter = new Insert("ServiceReqParam") { Connection = connection };
				parameter.SetValue("RecId", ODB.NewGuid());
				parameter.SetValue("ParentLink_RecID", request);
				parameter.SetValue("ParameterName", "Specification");
				// The parameter's value matches the attachment's name, which ties the two together
				// for the delete.
				parameter.SetValue("ParameterValue", "spec.pdf");
				parameter.Execute();
			}

			AttachmentController.DeleteAtachmentFromRequest(request, attachment, "spec.pdf", _context, null);

			Assert.Throws<ArgumentException>(() => AttachmentController.DeleteAtachmentFromRequest(request, attachment, "spec.pdf", _context, null));
			using (var connection = new Connection(_context))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("ServiceReqParam");
				query.AddFields("ParameterValue");
				query.AddWhere(r => r.tf["ParentLink_RecID"] == request);
				// Single also requires that the request has exactly one parameter; after the
				// delete its value is expected to be null, while the row itself stays.
				Assert.Null(query.Select(r => r.tf["ParameterValue"].FetchString()).Single());
			}
		}
	}
}
