// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.Folder.
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.StandIn;

namespace Microsoft.Exchange.WebServices.Data
{
	public class Folder
	{
		public Folder(ExchangeService service, string id)
		{
			Service = service;
			Id = id;
		}

		public ExchangeService Service { get; private set; }

		/// <summary>
		/// This is a plain string here, while EWS gives Folder.Id as a FolderId object.
		/// </summary>
		public string Id { get; private set; }

		public string DisplayName { get; set; }

		public int ChildFolderCount { get; set; }

		public int TotalCount { get; set; }

		public async Task<FindFoldersResults> FindFolders(FolderView view)
		{
			if (view == null)
			{
				throw new ArgumentNullException("view");
			}

			if (Service == null || string.IsNullOrEmpty(Id))
			{
				throw new InvalidOperationException("The folder is not bound to an Exchange folder.");
			}

			var parent = new XElement(EwsSoapClient.Types + "FolderId", new XAttribute("Id", Id));
			var message = await EwsSoapClient.CallAsync(Service, EwsSoapClient.FindFolder(view, parent)).ConfigureAwait(false);
			return EwsSoapClient.ReadFolders(Service, message);
		}
	}
}
