// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ReportViewer.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Reporting.WebForms
{
	public class ReportViewer : WebControl
	{
		public ReportViewer()
		{
			ServerReport = new ServerReport();
			ProcessingMode = ProcessingMode.Local;
		}

		public event ReportErrorEventHandler ReportError;

		public ServerReport ServerReport { get; private set; }

		public ProcessingMode ProcessingMode { get; set; }

		public bool ShowParameterPrompts { get; set; }

		public bool ShowToolBar { get; set; }

		protected virtual void OnReportError(ReportErrorEventArgs e)
		{
			var handler = ReportError;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Writes HTML from ReportServerStandIn whatever the ProcessingMode, and nothing in this
		/// stub raises ReportError.
		/// </summary>
		protected override void RenderContents(HtmlTextWriter writer)
		{
			writer.Write(ReportServerStandIn.ReportServer.RenderHtml(ServerReport.ReportPath, ServerReport.CurrentParameters));
		}
	}
}
