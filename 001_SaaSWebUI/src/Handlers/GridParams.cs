/*
 * Builds grid request parameters from a query collection, a form or a dictionary by wrapping each
 * source in one key-reading function, so the parsing lives only in Load. Every constructor first
 * runs the parameterless one, which gives AddFields an empty list. A null source leaves all other
 * properties at their defaults. Load fills only the grid name, search id, paging, sort and
 * added-field values, and callers set the rest. The saved-search constructor skips parsing and
 * sets just the search id and page size.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Handlers
{
    public class GridParams
    {
        public GridParams()
        {
            AddFields = new List<string>();
        }

        public GridParams(NameValueCollection values, ISessionContext sessionContext)
            : this()
        {
            if (values == null)
            {
                return;
            }

            Load(key => values[key]);
        }

        public GridParams(Microsoft.AspNetCore.Http.IFormCollection values, ISessionContext sessionContext)
            : this()
        {
            if (values == null)
            {
                return;
            }

            // A missing key reads as null, and a key with several values reads as their
            // comma-joined string.
            Load(key => values.ContainsKey(key) ? values[key].ToString() : null);
        }

        public GridParams(IDictionary<string, object> values)
            : this()
        {
            if (values == null)
            {
                return;
            }

            Load(key =>
            {
                object value;
                // A key whose value is null reads as an empty string rather than null, so Load
                // does not try the fallback key for it.
                return values.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
            });
        }

        public GridParams(string savedSearchId, ISessionContext sessionContext, int pageSize)
            : this()
        {
            SavedSearchId = savedSearchId;
            PageSize = pageSize;
        }

        public string GridDefName { get; set; }

        public string SavedSearchId { get; set; }

        public int StartRow { get; set; }

        public int PageSize { get; set; }

        public string SortField { get; set; }

        public string SortDirection { get; set; }

        public bool DoNotSort { get; set; }

        public bool BestFit { get; set; }

        public bool ForceNoGroup { get; set; }

        public bool ForceReloadCache { get; set; }

        public List<SortField> SortFields { get; set; }

        public List<string> AddFields { get; set; }

        public GridSearchInfo SearchInfo { get; set; }

        public GridBuiltInFilter BuiltInFilter { get; set; }

        public DependentInfo DependentInfo { get; set; }

        public DependentInfo ExcludeDependentObjects { get; set; }

        public List<string> ExcludeObjectIds { get; set; }

        public List<RollupRelationship> RollupRels { get; set; }

        /// <summary>
        /// XmlIgnore keeps this property and the query hook below out of XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IGridMetaData InMemoryGrid { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Action<ObjectQuery, ObjectTable> OnBeforeQuery { get; set; }

        public SearchTree SearchTree { get; set; }

        private void Load(Func<string, string> read)
        {
            // Each value tries the short client key first and the property name second, so with
            // start=20 and StartRow=40 StartRow becomes 20.
            GridDefName = read("gridDefName") ?? read("GridDefName");
            SavedSearchId = read("searchId") ?? read("SavedSearchId");
            StartRow = ParseInt(read("start") ?? read("StartRow"));
            PageSize = ParseInt(read("limit") ?? read("PageSize"));
            SortField = read("sort") ?? read("SortField");
            SortDirection = read("dir") ?? read("SortDirection");
            // Only a case-insensitive "true" sets the flag, and this key has no fallback name.
            DoNotSort = string.Equals(read("doNotSort"), "true", StringComparison.OrdinalIgnoreCase);

            var addFields = read("addFields") ?? read("AddFields");
            if (!string.IsNullOrEmpty(addFields))
            {
                // Splits on commas and semicolons, drops empty pieces, then trims, so "Name;
                // Email,,Phone" gives Name, Email and Phone; a missing or empty value keeps the
                // empty list.
                AddFields = addFields.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).ToList();
            }
        }

        private static int ParseInt(string value)
        {
            int result;
            // Missing or non-numeric text gives 0, and a leading sign is accepted, so "-5" gives
            // -5.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
    }
}
