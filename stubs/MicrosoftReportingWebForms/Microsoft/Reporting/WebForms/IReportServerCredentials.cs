// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.IReportServerCredentials.
using System.Net;
using System.Security.Principal;

namespace Microsoft.Reporting.WebForms
{
	public interface IReportServerCredentials
	{
		WindowsIdentity ImpersonationUser { get; }

		ICredentials NetworkCredentials { get; }

		bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority);
	}
}
