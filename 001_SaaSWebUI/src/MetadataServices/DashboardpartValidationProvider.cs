/*
 * Validates dashboard and dashboard-part metadata. Supports accepts the metadata types listed in
 * the set. Validate reports only a missing definition, and only when the Existence filter is on; a
 * definition that is present passes with no messages.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public class DashboardpartValidationProvider : IMetadataValidationProvider
    {
        private static readonly HashSet<MetadataType> Supported = new HashSet<MetadataType>
        {
            MetadataType.Dashboard, MetadataType.DashboardPart, MetadataType.Chartpart, MetadataType.ChartPart, MetadataType.Gridpart,
            MetadataType.GridPart, MetadataType.MspGridpart, MetadataType.GridPartMSP, MetadataType.MSPGridDashboardPart,
            MetadataType.ListDashboardPart, MetadataType.Specialpart, MetadataType.SpecialPart, MetadataType.SpecialPartMetaData,
            MetadataType.SpecialDashboardPart
        };

        public bool Supports(MetadataType metadataType)
        {
            return Supported.Contains(metadataType);
        }

        public IEnumerable<string> Validate(IMetadataAccess accessor, MetadataType metadataType, string id, XElement definition, MetadataValidationFilter filter)
        {
            // Validate is an iterator, so nothing is checked until the caller enumerates the
            // result. The message is the type's Name(), then the id in single quotes, then "was
            // not found."
            if (definition == null && filter.IsEnabled("Existence"))
            {
                yield return metadataType.Name() + " '" + id + "' was not found.";
            }
        }
    }
}
