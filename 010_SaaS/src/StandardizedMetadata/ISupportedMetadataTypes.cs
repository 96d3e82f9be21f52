/*
 * Lets a provider name the metadata types it serves.
 */
using System.Collections.Generic;

namespace SaaS.StandardizedMetadata
{
    public interface ISupportedMetadataTypes
    {
        IEnumerable<MetadataType> SupportedMetadataTypes();
    }
}
