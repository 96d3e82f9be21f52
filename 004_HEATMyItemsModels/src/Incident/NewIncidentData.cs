/*
 * Pairs a user with a list of incident types, and that list starts empty.
 */
using HEAT.SelfService.Models;
using System.Collections.Generic;

namespace HEAT.MyItems.Models.Incident
{
    public class NewIncidentData
    {
        public UserInfo UserInfo;
        public List<IncidentType> Types = new List<IncidentType>();
    }
}
