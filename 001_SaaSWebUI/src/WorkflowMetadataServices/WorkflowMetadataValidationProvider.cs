/*
 * Validates Workflow and WorkflowType metadata. A missing definition yields a not-found message
 * when the Existence check is enabled, and a present one without an Id yields a message when the
 * Identity check is enabled. Messages are produced lazily as the caller enumerates.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.WorkflowMetadataServices
{
    public class WorkflowMetadataValidationProvider : IMetadataValidationProvider
    {
        public bool Supports(MetadataType metadataType)
        {
            return metadataType == MetadataType.Workflow || metadataType == MetadataType.WorkflowType;
        }

        public IEnumerable<string> Validate(IMetadataAccess accessor, MetadataType metadataType, string id, XElement definition, MetadataValidationFilter filter)
        {
            if (definition == null)
            {
                if (filter.IsEnabled("Existence"))
                {
                    yield return metadataType.Name() + " '" + id + "' was not found.";
                }
                // A missing definition stops here, so Identity is never checked for it.
                yield break;
            }

            if (filter.IsEnabled("Identity") && string.IsNullOrEmpty(definition.Id()))
            {
                yield return metadataType.Name() + " has no Id.";
            }
        }
    }
}
