/*
 * Full-text filter condition for business objects: an object passes when any one of its searched
 * field values contains every word of the search text as the start of one of its own words,
 * ignoring case in the current culture. The searched values are the named fields, or all fields
 * when none are named, leaving out RecId in both cases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SaaS.Mobile.Model.Models;

namespace SaaS.Mobile.Model.Metadata
{
    public class FullTextSearchFilterCondition : ObjectFilterCondition
    {
        private String searchText;
        private String[] fieldRefs;

        public FullTextSearchFilterCondition(string searchText, string[] fieldRefs)
        {
            this.searchText = searchText;
            this.fieldRefs = fieldRefs;
        }

        /// <summary>
        /// When fieldRefs are given the values are read lazily, so field reads stop at the first
        /// matching value.
        /// </summary>
        protected override bool FilterObject(BusinessObject bo)
        {
            IEnumerable<object> values;
            if (fieldRefs != null && fieldRefs.Length > 0)
            {
                values = fieldRefs.Where(fr => !fr.Equals("RecId", StringComparison.InvariantCultureIgnoreCase))
                    .Select(f => bo.GetValue(f));
            }
            else
            {
                List<object> objectsToSearchIn = new List<object>(bo.Fields.Length);
                foreach (Field field in bo.Fields)
                {
                    if (!field.Name.Equals("RecId", StringComparison.InvariantCultureIgnoreCase))
                    {
                        objectsToSearchIn.Add(field.Value);
                    }
                }
                values = objectsToSearchIn;
            }

            return SearchInAllFields(bo, values);
        }

        /// <summary>
        /// Returns on the first value that satisfies the whole search text; words found in
        /// different fields do not add up.
        /// </summary>
        private bool SearchInAllFields(BusinessObject bo, IEnumerable<object> values)
        {
            foreach (object value in values)
            {
                if (TestFullTextCondition(value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on spaces and tabs. For search "net err" and value "Network error", "net" starts
        /// "Network" and "err" starts "error", so it passes. Splitting keeps empty pieces and an
        /// empty search word matches any word, so an empty search text passes every value; a null
        /// value is read as an empty string.
        /// </summary>
        private bool TestFullTextCondition(object value)
        {
            string[] words = Convert.ToString(value, CultureInfo.CurrentCulture)
                .Split(new[] { ' ', '\t' });
            foreach (string searchWord in searchText.Split(new[] { ' ', '\t' }))
            {
                bool isSearchWordFound = false;
                foreach (string word in words)
                {
                    if (word.StartsWith(searchWord, StringComparison.CurrentCultureIgnoreCase))
                    {
                        isSearchWordFound = true;
                        break;
                    }
                }
                if (!isSearchWordFound)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
