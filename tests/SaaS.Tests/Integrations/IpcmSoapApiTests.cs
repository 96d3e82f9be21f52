using System.Collections.Generic;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Integrations
{
	// P2: the integration SOAP API (IPCMService.asmx): a signed-in caller takes a role and creates a record
	public class IpcmSoapApiTests
	{
		[Fact]
		public void ASignedInCallerWithARoleCreatesAnIncident()
		{
			// the start's farm management (Global.Application_Start)
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)System.Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var controller = new IPCMServiceController(AdminSession.Admin());
			// the session key that AuthenticateUser answers (the farm's sign-in)
			string key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			key = controller.SetRoleForUserSession(key, "localhost", "Admin");

			string recId = controller.CreateObject(key, "localhost", new ObjectCommandData
			{
				ObjectType = "Incident#",
				Fields = new List<ObjectCommandDataFieldValue>
				{
					new ObjectCommandDataFieldValue { Name = "Subject", Value = "Projector in room 4 flickers" },
					new ObjectCommandDataFieldValue { Name = "Status", Value = "Logged" }
				}
			});

			using (var connection = new Connection(AdminSession.Admin()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("Subject");
				query.AddWhere(r => r.tf["RecId"] == recId);
				Assert.Equal(new[] { "Projector in room 4 flickers" }, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(query, r => r.tf["Subject"].GetString())));
			}
			Assert.ThrowsAny<System.Exception>(() => controller.CreateObject(key, "localhost", new ObjectCommandData
			{
				ObjectType = "Incident#",
				Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Status", Value = "NoSuchStatus" } }
			}));
		}
	}
}
