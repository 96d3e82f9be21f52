/*
 * Serializable template part of an offering snapshot: identity and names next to the raw field map
 * and translations, both created empty in the constructor so they stay non-null until reassigned.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Offering
{
    [Serializable]
    public class OfferingTemplateData
    {
        public OfferingTemplateData()
        {
            Fields = new Dictionary<string, string>();
            dctTranslations = new OfferingTranslations();
        }

        public string RecId { get; set; }

        public string Name { get; set; }

        public string LocalizedName { get; set; }

        public Dictionary<string, string> Fields { get; set; }

        public OfferingTranslations dctTranslations { get; set; }
    }
}
