// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.UserMailFoldersCollectionPage.
using System.Collections.Generic;

namespace Microsoft.Graph
{
	public class UserMailFoldersCollectionPage
	{
		public UserMailFoldersCollectionPage()
		{
			CurrentPage = new List<MailFolder>();
		}

		public IList<MailFolder> CurrentPage { get; set; }

		public UserMailFoldersCollectionRequest NextPageRequest { get; set; }
	}
}
