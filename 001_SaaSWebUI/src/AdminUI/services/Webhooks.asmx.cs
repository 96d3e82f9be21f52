using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI.AdminUI.Controllers.Webhooks;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.Services;
using SaaS.WebUI.Telemetry;
using SaaS.WebUI.Webhooks.Factories;
using SaaS.WebUI.Webhooks.Models;
using SaaS.WebUI.ChangeLoggerHelper;
using WebhooksFactory = JalleVan.WebUI.Webhooks.Factories.WebhooksFactory;

namespace SaaS.WebUI.AdminUI.services
{
	/// <summary>	Webservice for Webhooks operations </summary>
	[WebService(Namespace = "SaaS.WebUI.AdminUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[System.Web.Script.Services.ScriptService]
	public class Webhooks : SaaS.WebUI.Services.AdminUiWebService
	{
		/// <summary>	Gets all Webhooks </summary>
		/// <returns>	Returns all Webhooks </returns>
		[WebMethod(Description = "Return all Webhooks", EnableSession = false)]
		public WebhookResponseModel GetAll()
		{
			SessionAssert();

			return InvokeController(c => c.GetAll());
		}

		/// <summary>	Gets a Webhook by Id </summary>
		/// <param name="id">	The id </param>
		/// <returns>	Returns a Webhook related to  ID </returns>
		[WebMethod(Description = "Return a Webhook related to ID", EnableSession = false)]
		public WebhookResponseModel Get(string id)
		{
			SessionAssert();

			return InvokeController(c => c.Get(id));
		}

		/// <summary>	Adds a Webhook </summary>
		/// <param name="webhookRequest">	Webhook request body </param>
		/// <returns>	A Webhook ResponseModel </returns>
		[WebMethod(Description = "Adds a Webhook", EnableSession = false)]
		public WebhookResponseModel Add(WebhookRequestModel webhookRequest)
		{
			SessionAssert();

			return InvokeController(c => c.Add(webhookRequest));
		}

		/// <summary>	Updates a Webhook </summary>
		/// <param name="webhookRequest">	Webhook request body </param>
		/// <returns>	Updated Webhook </returns>
		[WebMethod(Description = "Updates a Webhook", EnableSession = false)]
		public WebhookResponseModel Update(WebhookRequestModel webhookRequest)
		{
			SessionAssert();

			return InvokeController(c => c.Update(webhookRequest));
		}

		/// <summary>	Deletes a Webhook </summary>
		/// <param name="id">	The id. </param>
		/// <returns>	Deleted webhook </returns>
		[WebMethod(Description = "Deletes a Webhook", EnableSession = false)]
		public WebhookResponseModel Delete(string id)
		{
			SessionAssert();

			return InvokeController(c => c.Delete(id));
		}

		/// <summary>	Disables a Webhook </summary>
		/// <param name="id">	The id </param>
		/// <returns>	Updated webhook </returns>
		[WebMethod(Description = "Disables a Webhook", EnableSession = false)]
		public WebhookResponseModel Disable(string id)
		{
			SessionAssert();

			return InvokeController(c => c.Disable(id));
		}

		/// <summary>	Tests a Quick Action </summary>
		/// <param name="executeRequest">	Execution context  </param>
		/// <returns>	Response of quick action </returns>
		[WebMethod(Description = "Tests a quick action", EnableSession = false)]
		public WebhookResponseModel TestQuickAction(ExecuteRequestBody executeRequest)
		{
			var quickActionId = HttpContext.Current.Request.QueryString["quickActionId"];
			SessionAssert();

			return InvokeController(c => c.TestQuickAction(quickActionId, executeRequest));
		}

		/// <summary>	Invokes the controller described by controllerAction </summary>
		/// <typeparam name="T">	Generic type parameter. </typeparam>
		/// <param name="controllerAction">	The controller action. </param>
		/// <returns>	A T. </returns>
		private T InvokeController<T>(Func<WebhooksController, T> controllerAction)
		{
			using (var connection = new Connection(SessionContext))
			{
				var validator = new WebhooksValidator(Meta.Readonly, SessionContext, connection);
				var webhooksFactory = new WebhooksFactory(connection, SessionContext, DataLayer.Meta.Readonly, DataLayer.Meta.Writable, new LogAccessWrapper());
				var webhooksController = new WebhooksController(SessionContext, DataLayer.Meta.Readonly, validator, connection, DataLayer.Meta.Writable, 
					new LogAccessWrapper(), webhooksFactory, new WebhookTelemetryHelper(SessionContext, new LogAccessWrapper()), new ChangeLoggerWrapper());

				return controllerAction(webhooksController);
			}
		}
	}
}
