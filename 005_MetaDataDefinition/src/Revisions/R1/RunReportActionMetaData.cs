/*
 * A quick action naming a report and the parameter values to pass to it.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RunReportActionMetaData : QuickActionMetaData
	{
		public string ReportName { get; set; }
		public List<RptParameterValue> ReportParameters { get; set; }
	}
}
