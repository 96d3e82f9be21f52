/*
 * Declares the five metadata types this provider handles; SupportedMetadataTypes returns the
 * static array itself rather than a copy.
 */
using System.Collections.Generic;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public partial class DashboardpartDefinitionProvider
    {
        private static readonly MetadataType[] _supportedTypes =
        {
            MetadataType.Dashboard,
            MetadataType.ChartPart,
            MetadataType.GridPart,
            MetadataType.GridPartMSP,
            MetadataType.SpecialPart
        };

        public IEnumerable<MetadataType> SupportedMetadataTypes()
        {
            return _supportedTypes;
        }
    }
}
