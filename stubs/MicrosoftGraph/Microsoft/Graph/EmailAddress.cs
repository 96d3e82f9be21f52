// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.EmailAddress.
namespace Microsoft.Graph
{
	public class EmailAddress
	{
		public string Address { get; set; }
	}
}
