/*
 * Quick action that calls a web service method at a URL, with input and output parameter lists.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class WebServiceActionMetaData : QuickActionMetaData
	{
		public string Url { get; set; }
		public string MethodName { get; set; }
		public List<WSParameterValue> InputParameters { get; set; }
		public List<WSParameterValue> OutputParameters { get; set; }
	}
}
