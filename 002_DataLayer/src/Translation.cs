/*
 * Translation pairs a culture name with a value, and TranslatedString is a list of them that
 * returns the first matching culture's value as text, with Neutral reading "en-US".
 */
using System;
using System.Collections.Generic;

namespace DataLayer
{
    [Serializable]
    public class Translation
    {
        public string Culture;
        public object Value;
    }

    [Serializable]
    public class TranslatedString : List<Translation>
    {
        public string Neutral { get { return GetTranslationByCulture("en-US"); } }

        /// <summary>
        /// Returns null when no entry has the culture. A matching entry whose Value is null throws
        /// on ToString.
        /// </summary>
        public string GetTranslationByCulture(string culture)
        {
            foreach (Translation translation in this)
            {
                if (translation.Culture == culture)
                {
                    return translation.Value.ToString();
                }
            }
            return null;
        }
    }
}
