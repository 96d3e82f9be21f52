// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ServerReport.
using System;
using System.Collections.Generic;

namespace Microsoft.Reporting.WebForms
{
	public sealed class ServerReport
	{
		private readonly List<ReportParameter> _parameters = new List<ReportParameter>();

		public Uri ReportServerUrl { get; set; }

		public string ReportPath { get; set; }

		public IReportServerCredentials ReportServerCredentials { get; set; }

		/// <summary>
		/// Timeout starts at 0 in this stub, while the ReportViewer's ServerReport defaults it to
		/// 600000 milliseconds.
		/// </summary>
		public int Timeout { get; set; }

		public IList<ReportParameter> CurrentParameters
		{
			get { return _parameters.AsReadOnly(); }
		}

		public void SetParameters(IEnumerable<ReportParameter> parameters)
		{
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}

			foreach (var parameter in parameters)
			{
				SetParameter(parameter);
			}
		}

		public void SetParameters(ReportParameter parameter)
		{
			SetParameter(parameter);
		}

		public ReportParameterInfoCollection GetParameters()
		{
			return ReportServerStandIn.ReportServer.GetViewerParameters(ReportPath, _parameters);
		}

		private void SetParameter(ReportParameter parameter)
		{
			_parameters.RemoveAll(p => string.Equals(p.Name, parameter.Name, StringComparison.OrdinalIgnoreCase));
			_parameters.Add(parameter);
		}
	}
}
