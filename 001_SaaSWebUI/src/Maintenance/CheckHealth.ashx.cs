/*
 * Answers HTTP health-check requests with one XML document whose root element is
 * applicationHealth. The operation query value, lowercased, selects which CheckHealthController
 * test writes its results into that root. The a, u, p and r query values are passed through
 * unchanged to the login and incident tests. The doeverything operation runs all eight tests in a
 * fixed order into the same document. A missing or unknown operation returns only the empty root
 * element.
 */
using System;
using System.Web;
using System.Xml;
using System.Web.UI;
using SaaS.WebUI;
using ServiceManager.Platform.Shared;
using HEAT.AppServer;
using ServiceManager.ActionShared.Session;
using ServiceManager.Service.Common;
using ServiceManager.Platform.AS;
using ServiceManager.Platform.Shared.Security.Token;
using CentralConfig = CentralConfig.Contract;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Maintenance
{
    public class CheckHealth : System.Web.IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/xml";
            // The writer targets the response output directly, so each test's XML is streamed
            // inside the root as it runs.
            XmlWriter writer = new XmlTextWriter(context.Response.Output);
            writer.WriteStartElement("applicationHealth");
            var checkHealth = new CheckHealthController();
            if (!string.IsNullOrEmpty(context.Request["operation"]))
            {
                // Lowercasing with the invariant culture makes the operation match
                // case-insensitively, so Static and STATIC both select the static test.
                switch(context.Request["operation"].ToLowerInvariant())
                {
                    case "static":
                        checkHealth.TestStaticContent(writer, context);
                        break;
                    case "appconfig":
                        checkHealth.TestWebConfigFile(writer,context);
                        break;
                    case "logconfig":
                        checkHealth.TestLogConfigFile(writer,context);
                        break;
                    case "processconfig":
                        checkHealth.LogProcessConfiguration(writer,context);
                        break;
                    case "configsetup":
                        checkHealth.TestConfigFilePath(writer,context);
                        break;
                    case "configapi":
                        checkHealth.TestConfigAPI(writer,context);
                        break;
                    case "login":
                        checkHealth.TestLogin(writer,context,context.Request["a"], context.Request["u"], context.Request["p"]);
                        break;
                    case "createincident":
                        checkHealth.TestIncidentCreation(writer, context, context.Request["a"], context.Request["u"], context.Request["p"], context.Request["r"]);
                        break;
                    // Runs the tests one after another into the same writer. An exception in one
                    // test prevents the later tests and the closing root element from being
                    // written.
                    case "doeverything":
                        checkHealth.TestStaticContent(writer, context);
                        checkHealth.TestWebConfigFile(writer,context);
                        checkHealth.TestLogConfigFile(writer,context);
                        checkHealth.LogProcessConfiguration(writer,context);
                        checkHealth.TestConfigFilePath(writer,context);
                        checkHealth.TestConfigAPI(writer,context);
                        checkHealth.TestLogin(writer,context,context.Request["a"], context.Request["u"], context.Request["p"]);
                        checkHealth.TestIncidentCreation(writer, context, context.Request["a"], context.Request["u"], context.Request["p"], context.Request["r"]);
                        break;
                }                 
            }
            writer.WriteEndElement();
        }


        #region IHttpHandler Members

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        #endregion
    }
}
