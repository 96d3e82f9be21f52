/*
 * Hands out the read accessor and the updater of one metadata source.
 */
namespace SaaS.StandardizedMetadata
{
    public interface IMetadataProvider
    {
        IMetadataAccess GetAccessor();

        IMetadataUpdate GetUpdater();
    }
}
