/*
 * Settable search model with explicit conversions to and from SearchMetaData, and a Clone that
 * copies its lists. Conditions and the JSON text in Query both describe the search conditions.
 * Converting to metadata prefers Conditions and parses Query only as a fallback, while converting
 * from metadata fills both. Sort fields travel only as JSON in SortInfo. Description,
 * CategoryName, RolesDefault, isDefaultMy and isFavorite are not carried by either conversion, so
 * a round trip loses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class SearchDefinition : ICloneable
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string pureName { get; set; }

        public string ObjectId { get; set; }

        public string Description { get; set; }

        public string CategoryName { get; set; }

        public string Owner { get; set; }

        public string CreatedBy { get; set; }

        public DateTime LastModified { get; set; }

        public string Query { get; set; }

        public string SortInfo { get; set; }

        public List<global::MetaDataDefinition.Revisions.R1.SearchCondition> Conditions { get; set; }

        public global::MetaDataDefinition.Revisions.R1.Permissions? Permissions { get; set; }

        public List<string> RoleScope { get; set; }

        public List<string> RolesDefault { get; set; }

        public bool isDefaultMy { get; set; }

        public bool isFavorite { get; set; }

        /// <summary>
        /// Null in gives null out. CreatedBy goes out as ModifiedBy, and Owner and pureName are not
        /// carried across.
        /// </summary>
        public static explicit operator global::MetaDataDefinition.Revisions.R1.SearchMetaData(SearchDefinition definition)
        {
            if (definition == null)
                return null;
            // SearchConditions takes a copy of Conditions whenever Conditions is non-null, so
            // Query is ignored even if it differs. Only when Conditions is null is Query parsed as
            // a JSON list, and an empty Query then gives null. SortInfo is parsed the same way,
            // with an empty value giving null.
            return new global::MetaDataDefinition.Revisions.R1.SearchMetaData
            {
                // An empty Guid is sent as a null id rather than as its string form.
                Id = definition.Id == Guid.Empty ? null : definition.Id.ToString(),
                Name = definition.Name,
                ObjectId = definition.ObjectId,
                SearchConditions = definition.Conditions?.ToList()
                    ?? (string.IsNullOrEmpty(definition.Query) ? null : JsonReadWrite.JsonObject.JsonToTypedList<global::MetaDataDefinition.Revisions.R1.SearchCondition>(definition.Query)),
                SearchSortFields = string.IsNullOrEmpty(definition.SortInfo) ? null : JsonReadWrite.JsonObject.JsonToTypedList<global::MetaDataDefinition.Revisions.R1.SearchSortField>(definition.SortInfo),
                RoleScopes = definition.RoleScope?.ToList(),
                Permissions = definition.Permissions,
                LastModified = definition.LastModified,
                ModifiedBy = definition.CreatedBy
            };
        }

        /// <summary>
        /// Null in gives null out. Name fills both Name and pureName, and ModifiedBy fills both
        /// CreatedBy and Owner.
        /// </summary>
        public static explicit operator SearchDefinition(global::MetaDataDefinition.Revisions.R1.SearchMetaData search)
        {
            if (search == null)
                return null;
            Guid id;
            // The return value is ignored. A null or non-Guid Id, for example "abc", leaves id as
            // Guid.Empty, because TryParse writes the default on failure.
            Guid.TryParse(search.Id, out id);
            // Query is always a JSON list, an empty one when SearchConditions is null, while
            // Conditions stays null in that case. SortInfo stays null when there are no sort
            // fields.
            return new SearchDefinition
            {
                Id = id,
                Name = search.Name,
                pureName = search.Name,
                ObjectId = search.ObjectId,
                Conditions = search.SearchConditions?.ToList(),
                Query = JsonReadWrite.JsonObject.ListToJson(search.SearchConditions ?? new List<global::MetaDataDefinition.Revisions.R1.SearchCondition>()),
                SortInfo = search.SearchSortFields == null ? null : JsonReadWrite.JsonObject.ListToJson(search.SearchSortFields),
                RoleScope = search.RoleScopes?.ToList(),
                Permissions = search.Permissions,
                LastModified = search.LastModified,
                CreatedBy = search.ModifiedBy,
                Owner = search.ModifiedBy
            };
        }

        /// <summary>
        /// Makes a memberwise copy, then gives the copy its own Conditions, RoleScope and
        /// RolesDefault lists. Adding to or removing from the copy's lists leaves the original's
        /// lists unchanged, but the list elements themselves are not cloned.
        /// </summary>
        public object Clone()
        {
            var copy = (SearchDefinition)MemberwiseClone();
            copy.Conditions = Conditions?.ToList();
            copy.RoleScope = RoleScope?.ToList();
            copy.RolesDefault = RolesDefault?.ToList();
            return copy;
        }
    }
}
