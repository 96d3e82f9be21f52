// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ReportParameterInfo.
using System;
using System.Collections.Generic;

namespace Microsoft.Reporting.WebForms
{
	/// <summary>
	/// Every property here has a public setter, whereas the ReportViewer's ReportParameterInfo
	/// exposes them read-only as the report server reports them.
	/// </summary>
	[Serializable]
	public sealed class ReportParameterInfo
	{
		public ReportParameterInfo()
		{
			Values = new List<string>();
			Visible = true;
			PromptUser = true;
		}

		public string Name { get; set; }

		public string Prompt { get; set; }

		public bool PromptUser { get; set; }

		public ParameterDataType DataType { get; set; }

		public bool Nullable { get; set; }

		public bool AllowBlank { get; set; }

		public bool MultiValue { get; set; }

		public bool Visible { get; set; }

		public IList<string> Values { get; set; }
	}
}
