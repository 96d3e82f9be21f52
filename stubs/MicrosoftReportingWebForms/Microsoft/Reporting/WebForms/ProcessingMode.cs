// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ProcessingMode.
namespace Microsoft.Reporting.WebForms
{
	public enum ProcessingMode
	{
		Local,
		Remote
	}
}
