// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ParameterDataType.
namespace Microsoft.Reporting.WebForms
{
	public enum ParameterDataType
	{
		Boolean,
		DateTime,
		Integer,
		Float,
		String
	}
}
