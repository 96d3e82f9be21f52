// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.FolderTraversal.
namespace Microsoft.Exchange.WebServices.Data
{
	public enum FolderTraversal
	{
		Shallow,
		Deep,
		SoftDeleted
	}
}
