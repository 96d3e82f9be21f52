// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.FileAttachment.
using Newtonsoft.Json;

namespace Microsoft.Graph
{
	public class FileAttachment
	{
		[JsonProperty("@odata.type")]
		public string ODataType
		{
			get { return "#microsoft.graph.fileAttachment"; }
		}

		public string Name { get; set; }

		public string ContentType { get; set; }

		public byte[] ContentBytes { get; set; }

		public string ContentId { get; set; }

		public bool? IsInline { get; set; }
	}
}
