/*
 * Holds an ordered list of metadata validation providers. Each validation request goes to the
 * first provider that supports the metadata type, so the order of AddProvider calls decides which
 * provider wins when several support the same type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SaaS.StandardizedMetadata
{
    public class MetadataValidationContainer
    {
        private readonly List<IMetadataValidationProvider> _providers = new List<IMetadataValidationProvider>();

        public IEnumerable<IMetadataValidationProvider> Providers => _providers;

        public void AddProvider(IMetadataValidationProvider provider)
        {
            // Null providers are dropped rather than stored, so the Supports lookup in Validate
            // never meets a null entry.
            if (provider != null)
            {
                _providers.Add(provider);
            }
        }

        public IEnumerable<string> Validate(IMetadataAccess accessor, MetadataType metadataType, string id, XElement definition, MetadataValidationFilter filter)
        {
            var provider = _providers.FirstOrDefault(p => p.Supports(metadataType));
            // If no provider supports the type, or the chosen provider returns null, callers get
            // an empty sequence instead of null.
            return provider == null ? Enumerable.Empty<string>() : provider.Validate(accessor, metadataType, id, definition, filter) ?? Enumerable.Empty<string>();
        }
    }
}
