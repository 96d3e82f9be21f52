/*
 * Filters field metadata down to the fields the designer may show.
 */
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public static class DesignerHelper
    {
        /// <summary>
        /// A null sequence yields an empty one. Null entries and fields marked HideFromUI or
        /// IsInternal are dropped. The filter is lazy and runs on enumeration.
        /// </summary>
        public static IEnumerable<IFieldMetaData> GetAllowedFields(IEnumerable<IFieldMetaData> fields)
        {
            return (fields ?? Enumerable.Empty<IFieldMetaData>()).Where(field => field != null && !field.HideFromUI && !field.IsInternal);
        }
    }
}
