/*
 * Supplies the partial MetadataAccess class with a parameterless constructor that does nothing.
 */
namespace SaaS.WebUI.MetadataServices
{
	public partial class MetadataAccess
	{
		public MetadataAccess()
		{
		}
	}
}
