using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;
using SaaS.Tests.DataLayer;
using Xunit;

namespace SaaS.Tests.Workflow
{
	public class RestWebServiceActionTests
	{
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		internal static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		private static RestWebServiceActionMetaData Action(string url)
		{
			return new RestWebServiceActionMetaData
			{
				Id = Guid.NewGuid().ToString(), Name = "Notify listener", ActionType = "RestWebService", Url = url, Method = "POST",
				EndPointParameters = new List<RWSParameterValue> { new RWSParameterValue { Name = "Kind", ExpressionText = "closed" } },
				StandardParameters = new List<RWSParameterValue> { new RWSParameterValue { Name = "Subject", ExpressionText = "Printer down" } }
			};
		}

		private SaveAndActionResponse Run(RestWebServiceActionMetaData action)
		{
			using (var transaction = new ObjectTransaction(_context))
			{
				return SaveBatch.ExecuteSingleQuickAction(transaction, new ExecuteAction(), SystemActionDef.GetRuntimeInstance(action), null);
			}
		}

		[Fact]
		public void ListenerReceivesTheCallWithItsParameters()
		{
			var port = FreePort();
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/hook/");
				listener.Start();
				var received = Task.Run(() =>
				{
					var call = listener.GetContext();
					string body;
					using (var reader = new StreamReader(call.Request.InputStream))
						body = reader.ReadToEnd();
					call.Response.StatusCode = 200;
					call.Response.Close();
					return call.Request.HttpMethod + " " + call.Request.Url.AbsolutePath + " " + body;
				});

				var response = Run(Action("http://127.0.0.1:" + port + "/hook/{Kind}"));

				Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
				Assert.Equal("POST /hook/closed {\"Subject\":\"Printer down\"}", received.Result);
				Assert.False(response.errors.HasErrors());
			}
		}

		[Fact]
		public void RefusedCallIsAnErrorOfTheAction()
		{
			var response = Run(Action("http://127.0.0.1:" + FreePort() + "/hook/{Kind}"));

			Assert.True(response.errors.HasErrors());
			Assert.Contains("Notify listener", response.errors.GetMessageText());
		}
	}
}
