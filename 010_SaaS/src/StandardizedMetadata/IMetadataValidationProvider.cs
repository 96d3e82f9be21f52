/*
 * Validates a metadata definition of the types it supports, given an accessor, and returns its
 * findings as strings.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace SaaS.StandardizedMetadata
{
    public interface IMetadataValidationProvider
    {
        bool Supports(MetadataType metadataType);

        IEnumerable<string> Validate(IMetadataAccess accessor, MetadataType metadataType, string id, XElement definition, MetadataValidationFilter filter);
    }
}
