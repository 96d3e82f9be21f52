/*
 * Drives report publishing through ProvisionReport and the ReportingService2005 SOAP client.
 * Reports published into a freshly provisioned tenant folder are listed with their descriptions
 * and definitions, and duplicates and broken definitions are refused with SOAP error codes. The
 * tests also check parameter states and valid values, render reports through the ReportViewer
 * control, and check ReportHelper's parameter info for saved reports and subscriptions. Each
 * ProvisionTenant call uses a new random tenant name, so its folder starts empty; the last two
 * tests work under the localhost folder and delete their reports in finally. Tests that reach web
 * code set HttpContext.Current and the .appPath and .appVPath domain data, and reset all three
 * afterwards.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.Services.Protocols;
using ServiceManager.SSRS.RptProvisioning.ReportServices;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class ReportPublishingTests
	{
		/// <summary>
		/// An RDL with a required string Owner parameter and a Status parameter that defaults to
		/// Active and allows only Active or Closed. The data set passes Owner to its query, and the
		/// Description is what ListReports returns.
		/// </summary>
		private const string Rdl =
			"<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition\">" +
			"<Description>Open incidents by owner</Description>" +
			"<DataSources><DataSource Name=\"DataSource\"><DataSourceReference>DataSource</DataSourceReference></DataSource></DataSources>" +
			"<ReportParameters><ReportParameter Name=\"Owner\"><DataType>String</DataType><Prompt>Owner</Prompt></ReportParameter>" +
			"<ReportParameter Name=\"Status\"><DataType>String</DataType><Prompt>Status</Prompt><DefaultValue><Values><Value>Active</Value></Values></DefaultValue>" +
			"<ValidValues><ParameterValues><ParameterValue><Value>Active</Value></ParameterValue><ParameterValue><Value>Closed</Value></ParameterValue></ParameterValues></ValidValues></ReportParameter></ReportParameters>" +
			"<DataSets><DataSet Name=\"Incidents\"><Query><DataSourceName>DataSource</DataSourceName><CommandText>SELECT IncidentNumber FROM Incident WHERE Owner = @Owner</CommandText>" +
			"<QueryParameters><QueryParameter Name=\"@Owner\"><Value>=Parameters!Owner.Value</Value></QueryParameter></QueryParameters></Query>" +
			"<Fields><Field Name=\"Number\"><DataField>IncidentNumber</DataField></Field></Fields></DataSet></DataSets></Report>";

		/// <summary>
		/// Provisions the folders for a new random tenant and creates its data source connection.
		/// The returned object knows the tenant folder that later calls use.
		/// </summary>
		private static ProvisionReport ProvisionTenant()
		{
			var provision = new ProvisionReport("tenant" + Guid.NewGuid().ToString("N"), new ReportingService2005());
			provision.ProvisionFolders(false);
			provision.CreateConnection("127.0.0.1", "tenant", "reports", "pw", false);
			return provision;
		}

		[Fact]
		public void PublishedReportIsListedAndItsDefinitionComesBack()
		{
			var provision = ProvisionTenant();
			provision.PublishReport(Encoding.UTF8.GetBytes(Rdl), "Open Incidents", false);
			// The second report gets its own description by text replacement.
			provision.PublishReport(Encoding.UTF8.GetBytes(Rdl.Replace("Open incidents by owner", "Second")), "Second", false);

			var reports = provision.ListReports();
			// The names are sorted because the listing order is not asserted.
			Assert.Equal(new[] { "Open Incidents", "Second" }, reports.Select(r => r.Name).OrderBy(n => n).ToArray());
			Assert.Equal("Open incidents by owner", reports.Single(r => r.Name == "Open Incidents").Description);
			// The stored definition must come back exactly as published.
			Assert.Equal(Rdl, Encoding.UTF8.GetString(provision.GetReportdefinition("Open Incidents")));
		}

		[Fact]
		public void PublishingOverAnExistingReportWithoutOverwriteIsRefused()
		{
			var provision = ProvisionTenant();
			provision.PublishReport(Encoding.UTF8.GetBytes(Rdl), "Twice", false);

			// The second publish under the same name, without overwrite, fails with
			// rsItemAlreadyExists in the SOAP detail.
			var error = Assert.Throws<SoapException>(() => provision.PublishReport(Encoding.UTF8.GetBytes(Rdl), "Twice", false));
			Assert.Equal("rsItemAlreadyExists", error.Detail["ErrorCode"].InnerText);
		}

		[Fact]
		public void ADefinitionThatIsNotAReportIsRefused()
		{
			var provision = ProvisionTenant();

			// The XML is unclosed, so it is not a valid report. Nothing is stored, as the empty
			// listing shows.
			var error = Assert.Throws<SoapException>(() => provision.PublishReport(Encoding.UTF8.GetBytes("<Report><Body/>"), "Broken", false));
			Assert.Equal("rsInvalidReportDefinition", error.Detail["ErrorCode"].InnerText);
			Assert.Empty(provision.ListReports());
		}

		[Fact]
		public void AReportInAFolderThatWasNeverProvisionedIsNotFound()
		{
			var service = new ReportingService2005();

			// Listing a folder that was never created fails with a message containing "cannot be
			// found".
			var error = Assert.Throws<SoapException>(() => service.ListChildren("/never" + Guid.NewGuid().ToString("N") + "/Reports", false));
			Assert.Contains("cannot be found", error.Detail["Message"].InnerText);
		}

		[Fact]
		public void AParameterWithoutValueOrDefaultIsMissingAndAValueOutsideItsListIsRefused()
		{
			var provision = ProvisionTenant();
			provision.PublishReport(Encoding.UTF8.GetBytes(Rdl), "Params", false);
			string path = provision.TenantFolder + "/Params";

			// Status is given Pending, which is outside its valid values, and Owner is given
			// nothing.
			var parameters = new ReportingService2005().GetReportParameters(path, null, false, new[] { new ParameterValue { Name = "Status", Value = "Pending" } }, null);

			// Owner has neither a value nor a default, and Status's Pending is outside its list.
			// Both are reported as MissingValidValue, and Status's valid values still come back.
			Assert.Equal(ParameterStateEnum.MissingValidValue, parameters.Single(p => p.Name == "Owner").State);
			Assert.Equal(ParameterStateEnum.MissingValidValue, parameters.Single(p => p.Name == "Status").State);
			Assert.Equal(new[] { "Active", "Closed" }, parameters.Single(p => p.Name == "Status").ValidValues.Select(v => v.Value).ToArray());
		}

		[Fact]
		public void TheViewerShowsTheRowsOfEveryChosenValueAndADateThatIsNotADateOrARefusedQueryAsTheReportsError()
		{
			var provision = ProvisionTenant();
			// This report takes a multi-value Prio, a DateTime Since and a nullable Integer Rank.
			// The query keeps those of p1 to p3 that are in Prio, keeps rows only when Since is
			// null or on or after 2025-01-01, and, when Rank is set, keeps rows whose last
			// character compares no greater than Rank.
			string rdl = "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2016/01/reportdefinition\">" +
				"<DataSources><DataSource Name=\"DataSource\"><DataSourceReference>DataSource</DataSourceReference></DataSource></DataSources>" +
				"<ReportParameters><ReportParameter Name=\"Prio\"><DataType>String</DataType><MultiValue>true</MultiValue><Prompt>Priorities</Prompt></ReportParameter>" +
				"<ReportParameter Name=\"Since\"><DataType>DateTime</DataType><Prompt>Since</Prompt></ReportParameter><ReportParameter Name=\"Rank\"><DataType>Integer</DataType><Nullable>true</Nullable><Prompt>Rank</Prompt></ReportParameter></ReportParameters>" +
				"<DataSets><DataSet Name=\"Priorities\"><Query><CommandText>SELECT p FROM (SELECT 'p1' AS p UNION SELECT 'p2' UNION SELECT 'p3') x WHERE p IN (@Prio) AND (@Since IS NULL OR @Since &gt;= '2025-01-01') AND (@Rank IS NULL OR CAST(RIGHT(p, 1) AS nvarchar(1)) &lt;= @Rank) ORDER BY p</CommandText>" +
				"<QueryParameters><QueryParameter Name=\"@Prio\"><Value>=Parameters!Prio.Value</Value></QueryParameter><QueryParameter Name=\"@Since\"><Value>=Parameters!Since.Value</Value></QueryParameter><QueryParameter Name=\"@Rank\"><Value>=Parameters!Rank.Value</Value></QueryParameter></QueryParameters></Query></DataSet></DataSets></Report>";
			provision.PublishReport(Encoding.UTF8.GetBytes(rdl), "Priorities", false);
			// The same report, but selecting q, a column the inner query lacks, so running it
			// fails.
			provision.PublishReport(Encoding.UTF8.GetBytes(rdl.Replace("SELECT p FROM", "SELECT q FROM")), "Refused", false);
			// what reads the configuration does so before the System.Web request hides App.config (SystemWebContext)
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			// Renders one report with Prio fixed to p1 and p3 and the given Since and Rank
			// strings, inside a request carrying the Admin session, and returns the HTML.
			Func<string, string, string, string> view = (report, since, rank) =>
			{
				// as ReportViewer.aspx shows it: the viewer control with the chosen values, rendered in the signed-in Admin's request
				var viewer = new Microsoft.Reporting.WebForms.ReportViewer();
				viewer.ServerReport.ReportPath = provision.TenantFolder + "/" + report;
				viewer.ServerReport.SetParameters(new[] { new Microsoft.Reporting.WebForms.ReportParameter("Prio", new[] { "p1", "p3" }), new Microsoft.Reporting.WebForms.ReportParameter("Since", since), new Microsoft.Reporting.WebForms.ReportParameter("Rank", rank) });
				var html = new System.IO.StringWriter();
				System.Web.HttpContext.Current = SystemWebContext.Create("http://localhost/Report/handlers/ReportViewer.aspx", "", System.IO.TextWriter.Null);
				System.Web.HttpContext.Current.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
				// Both application paths are set only for the render and are cleared in finally.
				AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
				AppDomain.CurrentDomain.SetData(".appVPath", "/");
				try { viewer.RenderControl(new System.Web.UI.HtmlTextWriter(html)); }
				finally
				{
					System.Web.HttpContext.Current = null;
					AppDomain.CurrentDomain.SetData(".appPath", null);
					AppDomain.CurrentDomain.SetData(".appVPath", null);
				}
				return html.ToString();
			};

			// Worked cases: p1 and p3 with a 2025 date and no Rank give 2 rows. Rank 2 keeps only
			// p1, since p3 ends in 3. A 2024 date fails the Since test and gives 0 rows.
			Assert.Contains("<td>p1</td></tr><tr><td>p3</td></tr></table><p>2 rows</p>", view("Priorities", "2025-06-01", null));
			Assert.Contains("<td>p1</td></tr></table><p>1 rows</p>", view("Priorities", "2025-06-01", "2"));
			Assert.Contains("</tr></table><p>0 rows</p>", view("Priorities", "2024-06-01", null));
			// A Since that is not a date shows the parameter type error in the HTML-encoded output
			// instead of throwing.
			Assert.Contains("The value provided for the report parameter &#39;Since&#39; is not valid for its type.", view("Priorities", "next tuesday", null));
			// The failing query is rendered as a report-error div.
			Assert.Contains("<div class=\"report-error\">", view("Refused", "2025-06-01", null));
		}

		[Fact]
		public void TheParametersOfAReportSavedWithoutValuesAreListedAndAHiddenOneIsLeftOut()
		{
			// a template uploaded to the tenant's report folder, a report of it saved without parameter values (frs_def_reports)
			var name = "NoValues" + Guid.NewGuid().ToString("N");
			var service = new ReportingService2005();
			// Provisions the localhost folders and then creates Reports only if it is missing, so
			// reruns do not fail on an existing folder.
			new ProvisionReport("localhost", service).ProvisionFolders(false);
			if (!service.ListChildren("/localhost", false).Any(i => i.Name == "Reports"))
			{
				service.CreateFolder("Reports", "/localhost", null);
			}
			// Uploads the shared RDL as the template under the random name.
			service.CreateReport(name, "/localhost/Reports", false, Encoding.UTF8.GetBytes(Rdl), null);
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			// Saved with null values. The id is used to ask for parameter info and to delete the
			// report in finally.
			var id = SaaS.WebUI.Report.ReportHelper.SaveReport(new SaaS.WebUI.Report.ReportItem { Name = name, DisplayName = name }, null, session);
			// Owner is saved as hidden and Status with the value Active.
			var hidden = new SaaS.WebUI.Context.RptParamValues { ParamValues = { new SaaS.WebUI.Context.RptParamValue { Name = "Owner", Value = "Admin", IsHidden = true }, new SaaS.WebUI.Context.RptParamValue { Name = "Status", Value = "Active" } } };
			var hiddenId = SaaS.WebUI.Report.ReportHelper.SaveReport(new SaaS.WebUI.Report.ReportItem { Name = name, DisplayName = name + " hidden" }, hidden, session);
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			// in the signed-in Admin's request, as ReportService.asmx asks the report server
			System.Web.HttpContext.Current = SystemWebContext.Create("http://localhost/Report/ReportService.asmx/GetReportParameterInfo", "", System.IO.TextWriter.Null);
			System.Web.HttpContext.Current.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			try
			{
				// Without saved values both parameters are listed in definition order, and Status
				// carries its RDL default, Active.
				var parameters = SaaS.WebUI.Report.ReportHelper.GetReportParameterInfo(name, id, null, session, false);

				Assert.Equal(new[] { "Owner", "Status" }, parameters.Select(p => p.Name).ToArray());
				Assert.Equal(new[] { "Active" }, parameters.Single(p => p.Name == "Status").DefaultValues);
				// With the hidden Owner saved, only Status is listed.
				Assert.Equal(new[] { "Status" }, SaaS.WebUI.Report.ReportHelper.GetReportParameterInfo(name, hiddenId, null, session, false).Select(p => p.Name).ToArray());
			}
			finally
			{
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
				SaaS.WebUI.Report.ReportHelper.DeleteReport(id, session);
				SaaS.WebUI.Report.ReportHelper.DeleteReport(hiddenId, session);
				// Removes the template after the two saved reports.
				service.DeleteItem("/localhost/Reports/" + name);
			}
		}

		[Fact]
		public void AllTheSubscriptionsValuesOfAMultiValueParameterAreItsDefaults()
		{
			// a subscription keeps both chosen values of a multi-value parameter; editing it lists the parameter with both
			var name = "MultiValue" + Guid.NewGuid().ToString("N");
			var service = new ReportingService2005();
			new ProvisionReport("localhost", service).ProvisionFolders(false);
			if (!service.ListChildren("/localhost", false).Any(i => i.Name == "Reports"))
			{
				service.CreateFolder("Reports", "/localhost", null);
			}
			// The replacement inserts MultiValue before Status's Prompt, which makes Status a
			// multi-value parameter.
			service.CreateReport(name, "/localhost/Reports", false, Encoding.UTF8.GetBytes(Rdl.Replace("<Prompt>Status</Prompt>", "<MultiValue>true</MultiValue><Prompt>Status</Prompt>")), null);
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			System.Web.HttpContext.Current = SystemWebContext.Create("http://localhost/Report/ReportService.asmx/GetSubscriptionInfo", "", System.IO.TextWriter.Null);
			System.Web.HttpContext.Current.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			try
			{
				// Two values under the same name, as a subscription stores the two choices of one
				// multi-value parameter.
				var values = new[] { new ParameterValue { Name = "Status", Value = "Active" }, new ParameterValue { Name = "Status", Value = "Closed" } };
				// Asked without a saved report id, with the subscription's values passed in.
				var parameters = SaaS.WebUI.Report.ReportHelper.GetReportParameterInfo(name, null, values, session, true);

				// Both values become the defaults, not only the first one and not the RDL default
				// alone.
				Assert.Equal(new[] { "Active", "Closed" }, parameters.Single(p => p.Name == "Status").DefaultValues);
			}
			finally
			{
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
				service.DeleteItem("/localhost/Reports/" + name);
			}
		}
	}
}
