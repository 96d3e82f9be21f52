/*
 * Maps catalog object kinds to table references and back, so callers can move between an enum
 * value and a table name. The lookup is case-insensitive and tolerates a missing trailing '#'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Catalog;

public static class CatalogObject
{
    /// <summary>
    /// Sku is an alias of SKU and InstRule is an alias of RecognitionRule, so each pair has the
    /// same value and the same table reference.
    /// </summary>
    public enum Type
    {
        None,
        SKU,
        Sku = SKU,
        SoftwareProduct,
        ProductFamily,
        LicenseModel,
        LicenseModelParameter,
        Manufacturer,
        RecognitionRule,
        InstRule = RecognitionRule,
        SoftwareLanguage
    }

    /// <summary>
    /// None has no entry, so looking up None gives no table reference.
    /// </summary>
    private static readonly Dictionary<Type, string> TableRefs = new()
    {
        { Type.SKU, "FRS_LM_SKU#" },
        { Type.SoftwareProduct, "FRS_LM_SoftwareProduct#" },
        { Type.ProductFamily, "FRS_LM_SoftwareFamily#" },
        { Type.LicenseModel, "FRS_LM_LicenseModel#" },
        { Type.LicenseModelParameter, "FRS_LM_LicenseModelParameter#" },
        { Type.Manufacturer, "Manufacturer#" },
        { Type.RecognitionRule, "FRS_LM_RecognitionRule#" },
        { Type.SoftwareLanguage, "FRS_LM_SoftwareLanguage#" }
    };

    public static string GetTableRefFromType(Type type)
    {
        // Returns null for None or for any value without an entry.
        return TableRefs.TryGetValue(type, out var tableRef) ? tableRef : null;
    }

    public static Type GetTypeFromTableRef(string tableRef)
    {
        if (string.IsNullOrEmpty(tableRef))
        {
            return Type.None;
        }

        // Adds the trailing '#' when it is missing, so "frs_lm_sku" becomes "frs_lm_sku#" and,
        // with the case-insensitive comparison, resolves to Type.SKU.
        string normalized = tableRef.EndsWith("#", StringComparison.Ordinal) ? tableRef : tableRef + "#";
        // Returns the first match. Because every value in the map is distinct, at most one entry
        // can match.
        foreach (var pair in TableRefs.Where(p => string.Equals(p.Value, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return pair.Key;
        }
        return Type.None;
    }

    /// <summary>
    /// True only when the reference resolves to a kind other than None, so null, empty and unknown
    /// names all return false.
    /// </summary>
    public static bool IsCatalogObject(string tableRef)
    {
        return GetTypeFromTableRef(tableRef) != Type.None;
    }
}
