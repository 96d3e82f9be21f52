/*
 * Holds one parameter's computed values in a dictionary keyed by period, which also holds a
 * "ParameterName" entry. It also carries an IsCalculating flag that the value resolver uses to
 * detect cyclic dependencies.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.BusinessValueDashboard
{
    public class ParameterResult
    {
        private BVDReportDataParameterItems _dictValues = null;

        public bool IsCalculating { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Created empty on first access, so this property is never null.
        /// </summary>
        public BVDReportDataParameterItems DictionaryValues
        {
            get
            {
                if (_dictValues == null)
                {
                    _dictValues = new BVDReportDataParameterItems();
                }

                return _dictValues;
            }
        }

        /// <summary>
        /// Inserts or overwrites, so a later value for the same key replaces the earlier one.
        /// </summary>
        public void AddValue(string period, object value)
        {
            if (!DictionaryValues.ContainsKey(period))
            {
                DictionaryValues.Add(period, value);
            }
            else
            {
                DictionaryValues[period] = value;
            }
        }

        /// <summary>
        /// A null or empty dictionary is ignored; otherwise each pair goes through AddValue, with
        /// the same overwrite rule.
        /// </summary>
        public void AddValues(IDictionary<string, object> dictValues)
        {
            if (dictValues != null && dictValues.Count > 0)
            {
                foreach (KeyValuePair<string, object> kv in dictValues)
                {
                    AddValue(kv.Key, kv.Value);
                }
            }
        }

        /// <summary>
        /// Returns null when the period has no entry.
        /// </summary>
        public object GetValue(string period)
        {
            object val = null;

            if (DictionaryValues.ContainsKey(period))
            {
                val = DictionaryValues[period];
            }

            return val;
        }
    }
}
