// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.FolderView.
namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class FolderView
	{
		public FolderView(int pageSize)
			: this(pageSize, 0)
		{
		}

		public FolderView(int pageSize, int offset)
		{
			PageSize = pageSize;
			Offset = offset;
			Traversal = FolderTraversal.Shallow;
		}

		public int PageSize { get; set; }

		public int Offset { get; set; }

		public FolderTraversal Traversal { get; set; }
	}
}
