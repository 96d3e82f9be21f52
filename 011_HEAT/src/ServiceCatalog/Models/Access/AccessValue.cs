/*
 * Serializable pair of a record id and the name shown for it.
 */
using System;

namespace HEAT.ServiceCatalog.Models.Access
{
    [Serializable]
    public class AccessValue
    {
        public string RecId { get; set; }

        public string DisplayName { get; set; }
    }
}
