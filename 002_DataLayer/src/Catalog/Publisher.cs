using System;
using System.Collections.Generic;

namespace DataLayer.Catalog;

/// <summary>
/// This class represents one and only gsc record of type Manufacturer  It is a subset copy of the Manufacturer offering from the Catalog Service.
/// </summary>
[Serializable]
public class Publisher : IGscCatalogObject, ICatalogObjectId, ICatalogPagingSearchRecord, IEquatable<IGscCatalogObject>
{

    #region Relationship
    /// <summary>
    /// defines relationship of Manufacturer (self) to External Gsc Catalog.
    /// SKU - 1:N; SoftwareProduct - 1:N; ProductFamily - 1:N; LicenseModel - 1:N
    /// </summary>
    [NonSerialized]
    public static Dictionary<CatalogObject.Type, string> Relationship = new()
    {
        { CatalogObject.Type.None, null },
        {CatalogObject.Type.SKU, "FRS_LM_SKUAssocManufacturer"},
        {CatalogObject.Type.SoftwareProduct, "FRS_LM_SoftwareProductAssocManufacturer"},
        {CatalogObject.Type.ProductFamily, "FRS_LM_SoftwareFamilyAssocManufacturer"},
        {CatalogObject.Type.RecognitionRule, "FRS_LM_RecognitionRuleAssocManufacturer"},
        {CatalogObject.Type.LicenseModel, "FRS_LM_LicenseModelAssocManufacturer"}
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

    /// <summary>
    /// The manufacturer name
    /// </summary>
    public string Manufacturer { get; set; }

    public bool? IsUserCreated { get; set; }

    public bool IsGscRecord { get; set; }

    public int RowNumber { get; set; }

    public IEnumerable<KeyValuePair<string, System.Object>> CmdbValues
    {
        get
        {
            return new Dictionary<string, System.Object>()
                       {
                           {"GscId", GscId},
                           {"GscLastModDateTime", GscLastModDateTime},
                           {"Manufacturer", Manufacturer}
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

    public static implicit operator Publisher(string s)
    {
        if (s == null)
        {
            return null;
        }
        return new Publisher
        {
            GscId = s
        };
    }

    public static string LinkedTo(IGscCatalogObject c)
    {
        if (c == null)
        {
            return null;
        }
        if (c is Sku)
        {
            return (c as Sku).ManufacturerLink;
        }
        if (c is SoftwareProduct)
        {
            return (c as SoftwareProduct).ManufacturerLink;
        }
        if (c is ProductFamily)
        {
            return (c as ProductFamily).ManufacturerLink;
        }
        if (c is SoftwareRecognitionRule)
        {
            return (c as SoftwareRecognitionRule).ManufacturerLink;
        }
        return null;
    }

    public GscSearchCondition[] UniqueSearchConditions
    {
        get
        {
            return new GscSearchCondition[]
                       {
                           new() { TableRef = CatalogObject.GetTableRefFromType(CatalogObject.Type.Manufacturer), FieldName = "Manufacturer", Condition = "=", FieldValue = Manufacturer },
                       };
        }
    }
    #endregion

    #region IEquatable<IGscCatalogObject> Members
    /// <summary>
    /// IEquatable IGscCatalogObject interface method that is used by the Catalog Enlistment process to load the Manufacturer attribute definition into CMDB.
    /// </summary>
    public bool Equals(IGscCatalogObject other)
    {
        if (this.GscId != null && other.GscId != null)
        {
            return string.Equals(this.GscId, other.GscId, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(this.Manufacturer, ((Publisher)other).Manufacturer, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (obj is Publisher)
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
        if (this.Manufacturer != null)
        {
            // Equals may match on GscId or on name alone, so only a constant hash stays consistent with it.
            return 0;
        }

        return 0;
    }
    #endregion
}
