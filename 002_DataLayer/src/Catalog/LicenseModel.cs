using System;
using System.Collections.Generic;

namespace DataLayer.Catalog;

/// <summary>
/// This class represents one and only gsc record of type License Model.  It is a full copy of the LicenseModel offering from the Catalog Service.
/// </summary>
[Serializable]
public class LicenseModel : IGscCatalogObject, ICatalogObjectId, ICatalogPagingSearchRecord, IEquatable<IGscCatalogObject>
{
    #region Properties
    public enum RelationshipType
    {
        Unknown = 0,
        Sku = 1,
        Manufacturer = 2
    };

    /// <summary>
    /// relationship of LicenseModel to External Gsc Catalog.
    /// LicenseModel - 1:1; Sku - 1:N; Manufacturer - 1:N
    /// Note: Manufacturer has LicenseModel inner-class {link-name key}
    /// </summary>
    [NonSerialized]
    public static Dictionary<RelationshipType, string> Relationship = new()
    {
        { RelationshipType.Unknown, null },
        {RelationshipType.Sku, "FRS_LM_SKUAssocFRS_LM_LicenseModel"},
        {RelationshipType.Manufacturer, "FRS_LM_LicenseModelAssocManufacturer"}
    };

    /// <summary>
    /// property RecId method of ICatalogObjectId
    /// </summary>
    public string RecId { get; set; }
    /// <summary>
    /// property GscId method of ICatalogObjectId
    /// </summary>
    public string GscId { get; set; }

    public string BasicType { get; set; }

    public string Description { get; set; }

    public string Name { get; set; }

    public DateTime? LastModDateTime { get; set; }

    public DateTime? GscLastModDateTime { get; set; }

    public List<string> Skus { get; set; }

    public bool? IsUserCreated { get; set; }

    public bool IsGscRecord { get; set; }

    public int RowNumber { get; set; }

    public List<string> LicenseModelParameters { get; set; }

    public IEnumerable<KeyValuePair<string, System.Object>> CmdbValues
    {
        get
        {
            return new Dictionary<string, System.Object>()
                       {
                           {"GscId", GscId},
                           {"GscLastModDateTime", GscLastModDateTime},
                           {"Name", Name},
                           {"Description", Description},
                           {"BasicType", BasicType},
                       };
        }
    }

    public IEnumerable<KeyValuePair<string, System.Object>> GscValues
    {
        get
        {
            throw new InvalidOperationException("GscValues cannot be applied on type " + GetType());
        }
    }

    public GscSearchCondition[] UniqueSearchConditions
    {
        get
        {
            return new GscSearchCondition[]
                       {
                           new() { TableRef = CatalogObject.GetTableRefFromType(CatalogObject.Type.LicenseModel), FieldName = "Name", Condition = "=", FieldValue = Name },
                       };
        }
    }
    #endregion

    #region IEquatable<IGscCatalogObject> Members

    /// <summary>
    /// IEquatable IGscCatalogObject interface method that is used by the Catalog Enlistment process to load the LicenseModelParameter definition into CMDB
    /// </summary>
    public bool Equals(IGscCatalogObject other)
    {
        if (this.GscId != null && other.GscId != null)
        {
            return string.Equals(this.GscId, other.GscId, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(this.Name, ((LicenseModel)other).Name, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        if (obj is LicenseModel)
            return Equals(obj as IGscCatalogObject);
        else
            return false;
    }

    public override int GetHashCode()
    {
        if (this.Name != null)
        {
            return this.Name.GetHashCode();
        }

        return 0;
    }
    #endregion
}
