/*
 * Identifies a metadata definition by its type and id, together with its path.
 */
namespace SaaS.StandardizedMetadata
{
    public class MetadataDefinition
    {
        public MetadataType Type { get; set; }

        public string Id { get; set; }

        public string Path { get; set; }
    }
}
