using System;
using System.Collections.Generic;

namespace DataLayer.Catalog;

/// <summary>
/// This class represents one and only gsc record of type Product Family.  It is a full copy of the Product Family offering from the Catalog Service.
/// </summary>
[Serializable]
public class ProductFamily : IGscCatalogObject, ICatalogObjectId, ICatalogPagingSearchRecord, IEquatable<IGscCatalogObject>
{
    public enum RelationshipType
    {
        Unknown = 0,
        SupportedSku = 1,
        QualifyingSku = 2,
        SoftwareProduct = 3,
        Manufacturer = 4
    };
    #region Relationship
    /// <summary>
    /// defines relationship of Product Family (self) to Gsc Catalog.
    /// SupportedSku - 1:N; QualifyingSku - 1:N; SoftwareProduct - 1:N; Manufacturer - 1:N;
    /// </summary>
    [NonSerialized]
    public static Dictionary<RelationshipType, string> Relationship = new()
    {
        { RelationshipType.Unknown, null },
        {RelationshipType.SupportedSku, "FRS_LM_SKUSupportedFamilyLinkAssocFRS_LM_SoftwareFamily"},
        {RelationshipType.QualifyingSku, "FRS_LM_SKUQualifyingFamilyLinkAssocFRS_LM_SoftwareFamily"},
        {RelationshipType.SoftwareProduct, "FRS_LM_SoftwareProductAssocFRS_LM_SoftwareFamily"},
        { RelationshipType.Manufacturer, "FRS_LM_SoftwareFamilyAssocManufacturer" }
    };
    #endregion

    #region Properties
    /// <summary>
    /// property RecId method of ICatalogObjectId
    /// </summary>
    public string RecId { get; set; }

    /// <summary>
    /// property GscId method of ICatalogObjectId
    /// </summary>
    public string GscId { get; set; }

    public DateTime? LastModDateTime { get; set; }

    public DateTime? GscLastModDateTime { get; set; }

    public string ManufacturerLink { get; set; }

    public string Name { get; set; }

    public bool? IsUserCreated { get; set; }

    public List<string> SoftwareProducts { get; set; }

    public bool IsGscRecord { get; set; }

    public int RowNumber { get; set; }

    public bool IsCalFamily { get; set; }

    public IEnumerable<KeyValuePair<string, System.Object>> CmdbValues
    {
        get
        {
            return new Dictionary<string, System.Object>()
                        {
                            {"GscId", GscId},
                            {"GscLastModDateTime", GscLastModDateTime},
                            {"Name", Name}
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

    public static implicit operator ProductFamily(string s)
    {
        if (s == null)
        {
            return null;
        }
        return new ProductFamily
        {
            GscId = s
        };
    }


    /// <summary>
    /// returns the product family link for a provided object
    /// </summary>
    public static string LinkedTo(IGscCatalogObject c)
    {
        if (c is SoftwareProduct)
        {
            return (c as SoftwareProduct).FRS_LM_SoftwareFamilyLink;
        }

        return null;
    }

    public GscSearchCondition[] UniqueSearchConditions
    {
        get
        {
            return new GscSearchCondition[]
                       {
                           new() { TableRef = CatalogObject.GetTableRefFromType(CatalogObject.Type.ProductFamily), FieldName = "Name", Condition = "=", FieldValue = Name },
                       };
        }
    }
    #endregion

    #region IEquatable<IGscCatalogObject> Members
    /// <summary>
    /// IEquatable IGscCatalogObject interface method that is used by the Catalog Enlistment process to load the ProductFamily definition into CMDB
    /// </summary>
    public bool Equals(IGscCatalogObject other)
    {
        if (this.GscId != null && other.GscId != null)
        {
            return string.Equals(this.GscId, other.GscId, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(this.Name, ((ProductFamily)other).Name, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (obj is ProductFamily)
        {
            return this.Equals(obj as IGscCatalogObject);
        }
        else
        {
            return false;
        }
    }

    public override int GetHashCode()
    {
        if (this.Name != null)
        {
            // Equals may match on GscId or on name alone, so only a constant hash stays consistent with it.
            return 0;
        }

        return 0;
    }
    #endregion
}
