/*
 * Holds the access configurations and the relationship metadata keyed by name that access handling
 * works with; both collections start empty rather than null.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceCatalog.Models.Access
{
    public class AccessItemsContext
    {
        public List<AccessConfiguration> AccessConfiguration { get; set; } = new List<AccessConfiguration>();

        public Dictionary<string, IRelationshipMetaData> Relationships { get; set; } = new Dictionary<string, IRelationshipMetaData>();
    }
}
