// Stands in for the ReportViewer WebForms control (Microsoft.Reporting.WebForms) (no NuGet package here): Microsoft.Reporting.WebForms.ReportParameterInfoCollection.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Reporting.WebForms
{
	[Serializable]
	public sealed class ReportParameterInfoCollection : ReadOnlyCollection<ReportParameterInfo>
	{
		public ReportParameterInfoCollection()
			: this(new List<ReportParameterInfo>())
		{
		}

		public ReportParameterInfoCollection(IList<ReportParameterInfo> parameters)
			: base(parameters)
		{
		}

		public ReportParameterInfo this[string name]
		{
			get { return this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}
	}
}
