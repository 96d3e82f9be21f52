// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.Recipient.
namespace Microsoft.Graph
{
	public class Recipient
	{
		public EmailAddress EmailAddress { get; set; }
	}
}
