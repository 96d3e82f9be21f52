/*
 * Base for composite fields. GetFieldName resolves a column base name from a BOFieldAttribute,
 * falling back to the default name.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DataLayer.Mapping
{
    [Serializable]
    public class Field
    {
        public virtual void Read(TableRecord tr) {}

        public virtual void AddFields(Dictionary<string, object> res, string defaultName) { }

        /// <summary>
        /// Reads the attribute declared on the Field subclass type itself, not on the member that
        /// uses it.
        /// </summary>
        protected static string GetFieldName(Type type, string defaultName) {
            return GetFieldName(type.GetCustomAttributes(typeof(BOFieldAttribute), false).FirstOrDefault() as BOFieldAttribute, defaultName);
        }
        /// <summary>
        /// A null attribute or an empty FieldName gives defaultName; FieldName "Amt" gives "Amt".
        /// </summary>
        public static string GetFieldName(BOFieldAttribute attribute, string defaultName)
        {
            string val = attribute == null ? defaultName : attribute.FieldName;

            if (!string.IsNullOrEmpty(val))
            {
                return val;
            }
            return defaultName;
        }
    }
}
