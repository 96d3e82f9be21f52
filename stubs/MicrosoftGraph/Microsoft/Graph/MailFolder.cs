// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.MailFolder.
namespace Microsoft.Graph
{
	public class MailFolder
	{
		public string Id { get; set; }

		public string DisplayName { get; set; }
	}
}
