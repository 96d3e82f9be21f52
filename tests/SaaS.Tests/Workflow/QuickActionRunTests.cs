using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using DataLayer;
using SaaS.Tests.DataLayer;
using Xunit;

namespace SaaS.Tests.Workflow
{
	// the work of WorkflowService.asmx ExecuteQuickActionById: the seeded quick action "Notify incident listener" run on a seeded incident
	public class QuickActionRunTests
	{
		private const string NotifyListener = "0e6a2c1f-5b3d-4e7a-9c8b-1d2e3f4a5b6c";
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		[Fact]
		public void QuickActionCallsTheListenerWithTheRecordsValues()
		{
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:8099/incidents/");
				listener.Start();
				var received = Task.Run(() =>
				{
					var call = listener.GetContext();
					string body;
					using (var reader = new StreamReader(call.Request.InputStream))
						body = reader.ReadToEnd();
					call.Response.Close();
					return call.Request.Url.AbsolutePath + " " + body;
				});

				var response = RunAction.Run(NotifyListener, "F235FE5CEEBA04C80C3FEE09CF89C53C", _context, new ExecuteAction());

				Assert.False(response.errors.HasErrors(), response.errors.GetMessageText());
				Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
				Assert.Equal("/incidents/10002 {\"Subject\":\"Cannot connect to VPN\",\"Status\":\"Logged\"}", received.Result);
			}
		}
	}
}
