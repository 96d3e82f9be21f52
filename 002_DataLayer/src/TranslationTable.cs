/*
 * Keeps a list of FieldTranslation entries looked up by field name through linear scans, where the
 * first match wins. SetValue creates a field entry when it is missing and then sets the culture
 * value on it. SetValues merges another table into this one by calling SetValue for every field
 * and culture. A merge only adds or overwrites values; it never removes anything.
 */
using SaaS.Shared;
using System;
using System.Collections.Generic;

namespace DataLayer
{
    [Serializable]
    public class TranslationTable
    {
        public List<FieldTranslation> FieldTranslations = new List<FieldTranslation>();

        /// <summary>
        /// Removes only the first entry with this name. A name that is not present is ignored.
        /// </summary>
        public void Remove(string fieldName)
        {
            FieldTranslation fieldTranslationToDelete = GetFieldTranslationByFieldName(fieldName);
            if (fieldTranslationToDelete != null)
            {
                FieldTranslations.Remove(fieldTranslationToDelete);
            }
        }
        public bool ContainsKey(string fieldName)
        {
            foreach (FieldTranslation fieldTranslation in FieldTranslations)
            {
                if (fieldTranslation.FieldName == fieldName)
                {
                    return true;
                }
            }
            return false;
        }

        public FieldTranslation GetFieldTranslationByFieldName(string fieldName)
        {
            foreach (FieldTranslation fieldTranslation in FieldTranslations)
            {
                if (fieldTranslation.FieldName == fieldName)
                {
                    return fieldTranslation;
                }
            }
            return null;
        }

        /// <summary>
        /// Example: SetValue("Name", "de-DE", "X") on a table with no "Name" entry adds one that
        /// holds just that culture.
        /// </summary>
        public void SetValue(string fieldName, string culture, object value)
        {
            FieldTranslation fieldTranslation = GetFieldTranslationByFieldName(fieldName);
            if (fieldTranslation == null)
            {
                fieldTranslation = new FieldTranslation() { FieldName = fieldName };
                FieldTranslations.Add(fieldTranslation);
            }
            fieldTranslation.SetValue(culture, value);
        }

        /// <summary>
        /// Example: this table holds Name{en-US:"A"} and the other holds Name{en-US:"B",
        /// de-DE:"C"}; the result is Name{en-US:"B", de-DE:"C"}.
        /// </summary>
        public void SetValues(TranslationTable translationTable)
        {
            foreach (FieldTranslation translation in translationTable.FieldTranslations)
            {
                foreach (Translation fieldTranslation in translation.Translations)
                {
                    this.SetValue(translation.FieldName, fieldTranslation.Culture, fieldTranslation.Value);
                }
            }
        }
    }
}
