// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ReportErrorEventHandler.
namespace Microsoft.Reporting.WebForms
{
	public delegate void ReportErrorEventHandler(object sender, ReportErrorEventArgs e);
}
