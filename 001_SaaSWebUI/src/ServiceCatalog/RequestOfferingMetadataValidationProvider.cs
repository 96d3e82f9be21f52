/*
 * A validation provider that supports no metadata type and returns no messages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.ServiceCatalog
{
    public class RequestOfferingMetadataValidationProvider : IMetadataValidationProvider
    {
        public bool Supports(MetadataType metadataType)
        {
            return false;
        }

        /// <summary>
        /// Whatever the accessor, id or definition, the result is an empty sequence.
        /// </summary>
        public IEnumerable<string> Validate(IMetadataAccess accessor, MetadataType metadataType, string id, XElement definition, MetadataValidationFilter filter)
        {
            return Enumerable.Empty<string>();
        }
    }
}
