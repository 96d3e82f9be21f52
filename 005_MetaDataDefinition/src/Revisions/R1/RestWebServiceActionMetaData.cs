/*
 * Carries a quick action's REST call settings: the URL, the method, and three separate parameter
 * lists for headers, standard parameters and endpoint parameters.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RestWebServiceActionMetaData : QuickActionMetaData
	{
		public string Url { get; set; }
		public string Method { get; set; }
		public List<RWSParameterValue> HeaderParameters { get; set; }
		public List<RWSParameterValue> StandardParameters { get; set; }
		public List<RWSParameterValue> EndPointParameters { get; set; }
	}
}
