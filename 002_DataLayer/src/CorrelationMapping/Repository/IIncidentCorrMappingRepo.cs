using DataLayer.CorrelationMapping.Models;
using SaaS;
using System.Linq;

namespace DataLayer.CorrelationMapping.Repository
{
    /// <summary>
    /// Reads and writes the IncidentCorMappingConfig type that IISMIncidentRepo takes when adding
    /// or updating incidents.
    /// </summary>
    public interface IIncidentCorrMappingRepo
    {
        /// <summary>
        /// Gets the incident correlation mapping from the Main SqlServer DB
        /// </summary>
        IncidentCorMappingConfig GetMappingDefinition(ISessionContext sessionContext);

        /// <summary>
        /// Save the incident correlation mapping to the Main SqlServer DB
        /// </summary>
        string SaveMappingDefinition(IncidentCorMappingConfig config, ISessionContext sessionContext);
    }
}
