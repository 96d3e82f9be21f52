/*
 * One page of query rows, each a field-name-to-value dictionary, with a total count and metadata.
 */
using System.Collections.Generic;

namespace HEAT.WebUI.ClientObjectQuery
{
	public class Response
	{
		public int Total { get; set; }

		public ResponseMetadata Metadata { get; set; }

		public List<Dictionary<string, object>> Data { get; set; } = new List<Dictionary<string, object>>();
	}
}
