// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.FileAttachment.
using System.IO;

namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class FileAttachment : Attachment
	{
		public Stream ContentStream { get; set; }
	}
}
