/*
 * Joins the catalog id and paging row contracts with equality, and adds settable record id,
 * last-modified time and user-created flag, plus value pairs and unique search conditions.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Catalog
{
    public interface IGscCatalogObject : ICatalogObjectId, ICatalogPagingSearchRecord, IEquatable<IGscCatalogObject>
    {
        /// <summary>
        /// Hides the inherited read-only RecId with a settable one.
        /// </summary>
        new string RecId { get; set; }

        DateTime? GscLastModDateTime { get; set; }

        bool? IsUserCreated { get; set; }

        IEnumerable<KeyValuePair<string, object>> CmdbValues { get; }

        IEnumerable<KeyValuePair<string, object>> GscValues { get; }

        GscSearchCondition[] UniqueSearchConditions { get; }
    }
}
