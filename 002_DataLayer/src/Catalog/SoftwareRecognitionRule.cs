/*
 * A serializable catalog software recognition rule with its manufacturer link, name and version.
 * It supplies the CMDB field values and the name-based condition used to find an existing record.
 * Its equality rules match on GscId when both sides have one and otherwise fall back to the rule
 * name. The hash code follows the same case-insensitive rule, so rules can be used as keys.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Catalog;

[Serializable]
public class SoftwareRecognitionRule : IGscCatalogObject, ICatalogObjectId, ICatalogPagingSearchRecord, IEquatable<IGscCatalogObject>
{
    public string RecId { get; set; }

    public string GscId { get; set; }

    public DateTime? LastModDateTime { get; set; }

    public DateTime? GscLastModDateTime { get; set; }

    public string ManufacturerLink { get; set; }

    public string Name { get; set; }

    public string Version { get; set; }

    public bool? IsUserCreated { get; set; }

    public bool IsGscRecord { get; set; }

    public int RowNumber { get; set; }

    /// <summary>
    /// Returns a new dictionary on each read with GscId, GscLastModDateTime, Name and Version.
    /// RecId, ManufacturerLink and the flags are not included.
    /// </summary>
    public IEnumerable<KeyValuePair<string, object>> CmdbValues
    {
        get
        {
            return new Dictionary<string, object>
            {
                { "GscId", GscId },
                { "GscLastModDateTime", GscLastModDateTime },
                { "Name", Name },
                { "Version", Version }
            };
        }
    }

    /// <summary>
    /// Always throws, so callers must not read this property on this type.
    /// </summary>
    public IEnumerable<KeyValuePair<string, object>> GscValues
    {
        get
        {
            throw new InvalidOperationException("GscValues cannot be applied on type " + GetType());
        }
    }

    /// <summary>
    /// Matches by exact Name on the table reference for RecognitionRule, which is
    /// FRS_LM_RecognitionRule#.
    /// </summary>
    public GscSearchCondition[] UniqueSearchConditions
    {
        get
        {
            return new GscSearchCondition[]
            {
                new() { TableRef = CatalogObject.GetTableRefFromType(CatalogObject.Type.RecognitionRule), FieldName = "Name", Condition = "=", FieldValue = Name },
            };
        }
    }

    /// <summary>
    /// When both sides have a GscId, they are compared case-insensitively. Otherwise the names are
    /// compared only if the other object is also a SoftwareRecognitionRule, so a product with the
    /// same name is not equal.
    /// </summary>
    public bool Equals(IGscCatalogObject other)
    {
        if (other == null)
        {
            return false;
        }
        if (GscId != null && other.GscId != null)
        {
            return string.Equals(GscId, other.GscId, StringComparison.OrdinalIgnoreCase);
        }
        return other is SoftwareRecognitionRule product && string.Equals(Name, product.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sends every object through the interface overload. A non-catalog object becomes null and
    /// compares as unequal.
    /// </summary>
    public override bool Equals(object obj)
    {
        return Equals(obj as IGscCatalogObject);
    }

    /// <summary>
    /// Hashes the upper-cased GscId, or the name, or an empty string, matching the case-insensitive
    /// Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return (GscId ?? Name ?? string.Empty).ToUpperInvariant().GetHashCode();
    }
}
