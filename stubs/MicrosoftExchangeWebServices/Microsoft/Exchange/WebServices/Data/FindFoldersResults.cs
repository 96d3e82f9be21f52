// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.FindFoldersResults.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class FindFoldersResults : IEnumerable<Folder>
	{
		public FindFoldersResults()
		{
			Folders = new Collection<Folder>();
		}

		public int TotalCount { get; set; }

		/// <summary>
		/// Left null here even when more folders remain; EWS sets the next offset.
		/// </summary>
		public int? NextPageOffset { get; set; }

		public bool MoreAvailable { get; set; }

		public Collection<Folder> Folders { get; private set; }

		public IEnumerator<Folder> GetEnumerator()
		{
			return Folders.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
