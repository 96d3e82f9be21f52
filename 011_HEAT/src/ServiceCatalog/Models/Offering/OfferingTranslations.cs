/*
 * Serializable wrapper holding one FieldTranslation per translated field; the list starts empty
 * and Deserialize appends to it.
 */
using System;
using System.Collections.Generic;
using DataLayer;

namespace HEAT.ServiceCatalog.Models.Offering
{
    [Serializable]
    public class OfferingTranslations
    {
        public OfferingTranslations()
        {
            FieldTranslations = new List<FieldTranslation>();
        }

        public List<FieldTranslation> FieldTranslations { get; set; }
    }
}
