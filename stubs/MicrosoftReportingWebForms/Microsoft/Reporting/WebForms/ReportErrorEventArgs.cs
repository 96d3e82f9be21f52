// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ReportErrorEventArgs.
using System;

namespace Microsoft.Reporting.WebForms
{
	public sealed class ReportErrorEventArgs : EventArgs
	{
		public ReportErrorEventArgs(Exception exception)
		{
			Exception = exception;
		}

		public Exception Exception { get; private set; }

		public bool Handled { get; set; }
	}
}
