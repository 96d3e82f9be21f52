// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.IReportServerConnection2.
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Reporting.WebForms
{
	public interface IReportServerConnection2 : IReportServerConnection
	{
		IEnumerable<Cookie> Cookies { get; }

		IEnumerable<string> Headers { get; }
	}
}
