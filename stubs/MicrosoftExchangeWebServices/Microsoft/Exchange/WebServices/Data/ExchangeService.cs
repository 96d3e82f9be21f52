// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.ExchangeService.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.StandIn;

namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class ExchangeService
	{
		public ExchangeService()
			: this(ExchangeVersion.Exchange2013_SP1)
		{
		}

		public ExchangeService(ExchangeVersion requestedServerVersion)
		{
			RequestedServerVersion = requestedServerVersion;
			Timeout = 100000;
			HttpHeaders = new Dictionary<string, string>();
		}

		public ExchangeVersion RequestedServerVersion { get; private set; }

		/// <summary>
		/// When this is left null, the stub sends requests with the process's default Windows
		/// credentials. EWS does that only when its UseDefaultCredentials is set.
		/// </summary>
		public ExchangeCredentials Credentials { get; set; }

		public Uri Url { get; set; }

		public int Timeout { get; set; }

		public ImpersonatedUserId ImpersonatedUserId { get; set; }

		public IDictionary<string, string> HttpHeaders { get; private set; }

		public async Task<FindFoldersResults> FindFolders(WellKnownFolderName parentFolderName, FolderView view)
		{
			if (view == null)
			{
				throw new ArgumentNullException("view");
			}

			var parent = new XElement(EwsSoapClient.Types + "DistinguishedFolderId", new XAttribute("Id", parentFolderName.ToString().ToLowerInvariant()));
			var message = await EwsSoapClient.CallAsync(this, EwsSoapClient.FindFolder(view, parent)).ConfigureAwait(false);
			return EwsSoapClient.ReadFolders(this, message);
		}
	}
}
