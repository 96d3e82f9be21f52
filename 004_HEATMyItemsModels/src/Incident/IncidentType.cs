/*
 * Record for one incident type, whose Name maps to the IncidentType field.
 */
using DataLayer.Mapping;

namespace HEAT.MyItems.Models.Incident
{
    [BusinessObject("IncidentType#")]
    public class IncidentType : BusinessObjectRecord
    {
        [BOField("IncidentType")]
        public string Name;
    }
}
