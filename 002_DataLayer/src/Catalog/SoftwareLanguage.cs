/*
 * A serializable catalog software language that is identified by its GscId or its Language text.
 * It supplies the field values to write to the CMDB and the condition used to find an existing
 * record.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Catalog
{
    [Serializable]
    public class SoftwareLanguage : IGscCatalogObject
    {
        public string RecId { get; set; }

        public string GscId { get; set; }

        public string Language { get; set; }

        public DateTime? GscLastModDateTime { get; set; }

        public bool? IsUserCreated { get; set; }

        public bool IsGscRecord { get; set; }

        public int RowNumber { get; set; }

        /// <summary>
        /// Returns a new dictionary on each read with GscId, GscLastModDateTime and Language. RecId
        /// and the flags are not included.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> CmdbValues
        {
            get
            {
                return new Dictionary<string, object>
                {
                    { "GscId", GscId },
                    { "GscLastModDateTime", GscLastModDateTime },
                    { "Language", Language }
                };
            }
        }

        public IEnumerable<KeyValuePair<string, object>> GscValues
        {
            // Always throws, so callers must not read this property on this type.
            get { throw new InvalidOperationException("GscValues cannot be applied on type " + GetType()); }
        }

        /// <summary>
        /// Matches an existing record by exact Language on the FRS_LM_SoftwareLanguage# table.
        /// </summary>
        public GscSearchCondition[] UniqueSearchConditions
        {
            get
            {
                return new[]
                {
                    new GscSearchCondition { TableRef = CatalogObject.GetTableRefFromType(CatalogObject.Type.SoftwareLanguage), FieldName = "Language", Condition = "=", FieldValue = Language }
                };
            }
        }

        /// <summary>
        /// When both sides have a GscId, they are compared case-insensitively, so "a1" equals "A1".
        /// Otherwise only the same instance is equal. Only this overload uses these rules, because
        /// Equals(object) is not overridden here.
        /// </summary>
        public bool Equals(IGscCatalogObject other)
        {
            if (other == null)
            {
                return false;
            }
            if (GscId != null && other.GscId != null)
            {
                return string.Equals(GscId, other.GscId, StringComparison.OrdinalIgnoreCase);
            }
            return ReferenceEquals(this, other);
        }
    }
}
