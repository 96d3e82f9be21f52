/*
 * Keeps per-culture values for one named field in a list, and every lookup scans it linearly and
 * stops at the first culture match. SetValue overwrites that match or appends a new entry.
 * CompareTo works only as an equality test. TypedFieldTranslation also records a database type for
 * the field.
 */
using MetaDataDefinition;
using SaaS.Shared;
using System;
using System.Collections.Generic;

namespace DataLayer
{
    [Serializable]
    public class FieldTranslation : IComparable
    {
        public string FieldName;
        public List<Translation> Translations = new List<Translation>();

        public bool ContainsKey(string culture)
        {
            foreach (Translation translation in Translations)
            {
                if (translation.Culture == culture)
                {
                    return true;
                }
            }
            return false;
        }

        public Translation GetTranslationByCulture(string culture)
        {
            foreach (Translation translation in Translations)
            {
                if (translation.Culture == culture)
                {
                    return translation;
                }
            }
            return null;
        }

        /// <summary>
        /// Updates the first entry with this culture and otherwise appends one. Values added only
        /// through this method therefore never repeat a culture.
        /// </summary>
        public void SetValue(string culture, object value)
        {
            foreach (Translation translation in Translations)
            {
                if (translation.Culture == culture)
                {
                    translation.Value = value;
                    return;
                }
            }
            Translations.Add(new Translation() { Culture = culture, Value = value });
        }

        /// <summary>
        /// Not an ordering. It returns 0 when the field names match, the counts match and every
        /// culture here is found in obj with a value equal under object.Equals, and -1 for any
        /// difference; it never returns 1. An argument that is not a FieldTranslation throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is FieldTranslation))
            {
                throw new ArgumentException(S._S("Can't compare FieldTranslation object and object of type {0}", new object[] { obj.GetType() }));
            }
            FieldTranslation sourceFieldTranslation = obj as FieldTranslation;
            if (sourceFieldTranslation.FieldName != this.FieldName)
            {
                return -1;
            }
            if (sourceFieldTranslation.Translations.Count != this.Translations.Count)
            {
                return -1;
            }

            foreach (Translation translation in this.Translations)
            {
                bool foundCulture = false;
                foreach (Translation sourceTranslation in sourceFieldTranslation.Translations)
                {
                    // Every source entry with a matching culture is checked, and any one with a
                    // different value fails the comparison.
                    if (translation.Culture == sourceTranslation.Culture)
                    {
                        foundCulture = true;
                        if (!object.Equals(translation.Value, sourceTranslation.Value))
                        {
                            return -1;
                        }
                    }
                }
                if (!foundCulture)
                {
                    return -1;
                }
            }

            return 0;
        }
    }

    public class TypedFieldTranslation : FieldTranslation
    {
        public DBDataType Type;

        /// <summary>
        /// One type is kept for the whole field, so the last call sets it for all cultures.
        /// </summary>
        public void SetValue(string culture, object value, DBDataType type)
        {
            this.Type = type;
            base.SetValue(culture, value);
        }
    }
}
