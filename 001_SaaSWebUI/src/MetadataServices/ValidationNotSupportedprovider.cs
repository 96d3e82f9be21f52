/*
 * A validation provider that accepts every metadata type and returns no messages for any of them,
 * so whatever it handles never adds errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public class ValidationNotSupportedprovider : IMetadataValidationProvider
    {
        public bool Supports(MetadataType metadataType)
        {
            return true;
        }

        public IEnumerable<string> Validate(IMetadataAccess accessor, MetadataType metadataType, string id, XElement definition, MetadataValidationFilter filter)
        {
            return Enumerable.Empty<string>();
        }
    }
}
