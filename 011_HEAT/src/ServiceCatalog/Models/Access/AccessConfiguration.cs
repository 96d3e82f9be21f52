/*
 * Serializable settings for one access link field: relationship, display name, validation list,
 * selector kind, and flags for multiple selection and any category.
 */
using System;

namespace HEAT.ServiceCatalog.Models.Access
{
    [Serializable]
    public class AccessConfiguration
    {
        public string Relationship { get; set; }

        public string DisplayName { get; set; }

        public string ValidationListId { get; set; }

        public AccessControlSelectorType Selector { get; set; }

        public bool IsAllowMultipleSelection { get; set; }

        public bool IsAnyCategoryAllowed { get; set; }
    }
}
