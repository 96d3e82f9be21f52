// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ReportParameter.
using System;
using System.Collections.Specialized;

namespace Microsoft.Reporting.WebForms
{
	[Serializable]
	public sealed class ReportParameter
	{
		public ReportParameter()
		{
			Values = new StringCollection();
			Visible = true;
		}

		public ReportParameter(string name)
			: this()
		{
			Name = name;
		}

		public ReportParameter(string name, string value)
			: this(name, value, true)
		{
		}

		public ReportParameter(string name, string value, bool isVisible)
			: this(name)
		{
			Values.Add(value);
			Visible = isVisible;
		}

		public ReportParameter(string name, string[] values)
			: this(name, values, true)
		{
		}

		public ReportParameter(string name, string[] values, bool isVisible)
			: this(name)
		{
			if (values != null)
			{
				Values.AddRange(values);
			}

			Visible = isVisible;
		}

		public string Name { get; set; }

		public StringCollection Values { get; private set; }

		public bool Visible { get; set; }
	}
}
