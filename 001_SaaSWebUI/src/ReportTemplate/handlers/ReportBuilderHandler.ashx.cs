using System;
using System.Web;
using System.Web.Services;
using SaaS.WebUI.Context;
using SaaS.WebUI.Report;
using ServiceManager.SSRS.RptProvisioning.ReportServices;
using DataLayer;

namespace SaaS.WebUI.ReportTemplate.handlers
{
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	public class ReportBuilderHandler : IHttpHandler
	{

		#region IHttpHandler Members

		/// <summary>
		/// Enables processing of HTTP Web requests by a custom HttpHandler that implements the
		/// System.Web.IHttpHandler interface.
		/// </summary>
		/// <param name="context">An System.Web.HttpContext object that provides references to
		/// the intrinsic server objects (for example,Request, Response, Session, and Server)
		/// used to service HTTP requests.</param>
		public void ProcessRequest(HttpContext context)
		{
			ISessionContext sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
			ReportHelper.ReportTemplateAdminAssert(sessionContext);

			// Get Report from form
			string reportName = context.Request.Form["reportName"];
		    if (string.IsNullOrEmpty(reportName))
		    {
                reportName = "SaaSDefaultReport";
		    }

			string toRedirectUri = string.Empty;
            ReportHelper.ReportServerVersion serverVersion = ReportHelper.GetReportServerVersion(sessionContext);
            string rpsAddress = HEAT.ServiceHelpers.Report.ReportHelper.GetReportServer(sessionContext);
		    string rptFolder = HEAT.ServiceHelpers.Report.ReportHelper.GetReportFolder(sessionContext);
			switch (serverVersion)
			{
                case ReportHelper.ReportServerVersion.None:
				case ReportHelper.ReportServerVersion.SSRS2014:
					// server is SQL Server Reporting Services 2014
					// Build redirect url
					toRedirectUri = rpsAddress + @"/reportbuilder/ReportBuilder_3_0_0_0.application?" + rpsAddress + rptFolder + @"/" + Uri.EscapeDataString(reportName);
					break;
				case ReportHelper.ReportServerVersion.SSRS2016:
				case ReportHelper.ReportServerVersion.SSRS2017:
				case ReportHelper.ReportServerVersion.SSRS2019:
					// server is SQL Server Reporting Services 2016, 2017 or 2019
					toRedirectUri = @"reportbuilder:Action=Edit&ItemPath=" + rptFolder + @"/" + Uri.EscapeDataString(reportName) + @"&Endpoint=" + rpsAddress;
					break;
			    default:
			        break;
			}

			context.Response.Redirect(toRedirectUri);
		}

		/// <summary>
		/// Gets a value indicating whether another request can use the <see cref="T:System.Web.IHttpHandler"/> instance.
		/// </summary>
		/// <returns>true if the <see cref="T:System.Web.IHttpHandler"/> instance is reusable; otherwise, false.</returns>
		public bool IsReusable
		{
			get { return false; }
		}

		#endregion
	}
}
