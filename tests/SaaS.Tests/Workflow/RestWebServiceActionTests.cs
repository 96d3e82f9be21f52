/*
 * Runs REST and SOAP web service quick actions against a local HttpListener and checks what
 * arrives on the wire. Each test picks a free loopback port, starts a listener whose handler runs
 * on a background task, runs the action through SaveBatch.ExecuteSingleQuickAction inside an
 * ObjectTransaction, then waits up to twenty seconds for the handler's summary of the request and
 * checks the action's errors. The refusal test calls a port with nothing listening.
 */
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

		/// <summary>
		/// Binding to port 0 lets the operating system choose an unused port; the probe is stopped
		/// at once so that the listener, or nothing at all, can use it next.
		/// </summary>
		internal static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>
		/// The endpoint parameter Kind fills the {Kind} placeholder of the URL path, and the
		/// standard parameter Subject is sent in the body as JSON, as the listener test asserts.
		/// </summary>
		private static RestWebServiceActionMetaData Action(string url)
		{
			return new RestWebServiceActionMetaData
			{
				Id = Guid.NewGuid().ToString(), Name = "Notify listener", ActionType = "RestWebService", Url = url, Method = "POST",
				EndPointParameters = new List<RWSParameterValue> { new RWSParameterValue { Name = "Kind", ExpressionText = "closed" } },
				StandardParameters = new List<RWSParameterValue> { new RWSParameterValue { Name = "Subject", ExpressionText = "Printer down" } }
			};
		}

		/// <summary>
		/// The transaction is disposed after the action returns; failures come back in the
		/// response's errors, which the refusal test reads without expecting an exception.
		/// </summary>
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
				// The handler is started before the action runs so that the blocking GetContext is
				// already waiting; it answers 200 and returns method, path and body as one string
				// so that a single assertion covers all three.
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

				// Wait returns false after twenty seconds if no call came, so a silent listener
				// fails the test instead of blocking it.
				Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
				Assert.Equal("POST /hook/closed {\"Subject\":\"Printer down\"}", received.Result);
				Assert.False(response.errors.HasErrors());
			}
		}

		[Fact]
		public void RefusedCallIsAnErrorOfTheAction()
		{
			// Nothing listens on the probed port, so the call is refused; the error text must name
			// the action.
			var response = Run(Action("http://127.0.0.1:" + FreePort() + "/hook/{Kind}"));

			Assert.True(response.errors.HasErrors());
			Assert.Contains("Notify listener", response.errors.GetMessageText());
		}

		[Fact]
		public void WebServiceActionCallsTheMethodThatTheServicesWsdlDescribes()
		{
			// a workflow's web service block (a scheduled pipeline's ExecutePipelineWithAuth) runs a WebService quick action
			var port = FreePort();
			var service = "http://127.0.0.1:" + port + "/svc";
			// The WSDL holds only a binding whose Run operation has the soapAction
			// urn:pipelines/Run and a service address that points back at this listener.
			var wsdl = "<wsdl:definitions xmlns:wsdl='http://schemas.xmlsoap.org/wsdl/' xmlns:soap='http://schemas.xmlsoap.org/wsdl/soap/' xmlns:tns='urn:pipelines' targetNamespace='urn:pipelines'>"
				+ "<wsdl:binding name='B' type='tns:P'><soap:binding transport='http://schemas.xmlsoap.org/soap/http'/><wsdl:operation name='Run'><soap:operation soapAction='urn:pipelines/Run'/></wsdl:operation></wsdl:binding>"
				+ "<wsdl:service name='S'><wsdl:port name='P' binding='tns:B'><soap:address location='" + service + "'/></wsdl:port></wsdl:service></wsdl:definitions>";
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add(service + "/");
				listener.Start();
				// The action's requests reach this handler in order: the first is answered with
				// the WSDL, the second with an empty SOAP envelope; both are recorded but only the
				// second, the SOAP call, is checked.
				var received = Task.Run(() =>
				{
					var calls = new List<string>();
					for (var i = 0; i < 2; i++)
					{
						var call = listener.GetContext();
						using (var reader = new StreamReader(call.Request.InputStream))
							calls.Add(call.Request.HttpMethod + " " + call.Request.Headers["SOAPAction"] + " " + reader.ReadToEnd());
						var answer = System.Text.Encoding.UTF8.GetBytes(i == 0 ? wsdl : "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body/></soap:Envelope>");
						call.Response.OutputStream.Write(answer, 0, answer.Length);
						call.Response.Close();
					}
					return calls;
				});

				var action = new WebServiceActionMetaData
				{
					Id = Guid.NewGuid().ToString(), Name = "Run pipeline", ActionType = "WebService", Url = service + "?wsdl", MethodName = "Run",
					InputParameters = new List<WSParameterValue> { new WSParameterValue { Parameter = "recId", ExpressionText = "P1" }, new WSParameterValue { Parameter = "key", ExpressionText = "K1" } }
				};
				SaveAndActionResponse response;
				using (var transaction = new ObjectTransaction(_context))
				{
					response = SaveBatch.ExecuteSingleQuickAction(transaction, new ExecuteAction(), SystemActionDef.GetRuntimeInstance(action), null);
				}

				Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
				// The SOAPAction header arrives quoted, and the Run element is in the WSDL's
				// target namespace with recId and key as children in the order of InputParameters.
				Assert.Equal("POST \"urn:pipelines/Run\" <soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
					+ "<Run xmlns=\"urn:pipelines\"><recId>P1</recId><key>K1</key></Run></soap:Body></soap:Envelope>", received.Result[1]);
				Assert.False(response.errors.HasErrors());
			}
		}
	}
}
