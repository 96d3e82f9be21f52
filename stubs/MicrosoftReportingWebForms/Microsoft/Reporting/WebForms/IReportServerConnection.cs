// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.IReportServerConnection.
using System;

namespace Microsoft.Reporting.WebForms
{
	public interface IReportServerConnection : IReportServerCredentials
	{
		Uri ReportServerUrl { get; }

		int Timeout { get; }
	}
}
