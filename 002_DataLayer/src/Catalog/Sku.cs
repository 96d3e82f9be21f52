using System;
using System.Collections.Generic;

namespace DataLayer.Catalog;

/// <summary>
/// This class represents one and only gsc record of type Sku.  It is a full copy of the Sku offering from the Catalog Service.
/// </summary>
[Serializable]
public class Sku : IGscCatalogObject, ICatalogObjectId, ICatalogPagingSearchRecord, IEquatable<IGscCatalogObject>
{
    #region Relationship
    public enum RelationshipType
    {
        Unknown = 0,
        SupportedProduct = 1,
        QualifyingProduct = 2,
        SupportedFamily = 3,
        QualifyingFamily = 4,
        LicenseModel = 5,
        Entitlement = 6,
        PurchaseItem = 7,
        Manufacturer = 8
    };

    public enum Type
    {
        Unknown = 0,
        Full = 1,
        Upgrade = 2,
        Maintenance = 3,
        Maintenance_Upgrade = 4,
        License_Maintenance = 5,
        Upgrade_Maintenance = 6,
        Subscription = 7,
        Non_License = 8
    }

    /// <summary>
    /// defines relationship of Sku (self) to External Gsc Catalog.
    /// SupportedProduct - 1:N; QualifyingProduct - 1:N; SupportedFamily - 1:N;
    /// QualifyingFamily - 1:N; LicenseModel - 1:1; Entitlement - 1:N; PurchaseItem - 1:N; 
    /// Manufacturer - 1:N
    /// </summary>
    [NonSerialized]
    public static Dictionary<RelationshipType, string> Relationship = new()
    {
        { RelationshipType.Unknown, null },
        {RelationshipType.SupportedProduct, "FRS_LM_SKUSupportedProductLinkAssocFRS_LM_SKU"},
        {RelationshipType.QualifyingProduct, "FRS_LM_SKUQualifyingProductLinkAssocFRS_LM_SKU"}, 
        {RelationshipType.SupportedFamily, "FRS_LM_SKUSupportedFamilyLinkAssocFRS_LM_SKU"}, 
        {RelationshipType.QualifyingFamily, "FRS_LM_SKUQualifyingFamilyLinkAssocFRS_LM_SKU"}, 
        {RelationshipType.LicenseModel, "FRS_LM_SKUAssocFRS_LM_LicenseModel"}, 
        {RelationshipType.Entitlement, "FRS_LM_EntitlementAssocFRS_LM_SKU"}, 
        {RelationshipType.PurchaseItem, "FRS_LM_PurchaseItemAssocFRS_LM_SKU"}, 
        { RelationshipType.Manufacturer, "FRS_LM_SKUAssocManufacturer" }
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

    public string PartNumber { get; set; }

    public string SKUType { get; set; }

    public string Description { get; set; }

    public int? EntitlementCount { get; set; }

    public int? EntitlementPeriod { get; set; }

    public string ManufacturerLink { get; set; }

    public string FRS_LM_SKULink { get; set; }

    public string FRS_LM_LicenseModelLink { get; set; }

    public List<string> SupportedProducts { get; set; }

    public List<string> QualifyingProducts { get; set; }

    public List<string> SupportedFamilies { get; set; }

    public List<string> QualifyingFamilies { get; set; }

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
			               {"PartNumber", PartNumber},
                           {"SKUType", SKUType},
                           {"Description", Description},
                           {"EntitlementCount", EntitlementCount},
                           {"EntitlementPeriod", EntitlementPeriod}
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
                           new() { TableRef = CatalogObject.GetTableRefFromType(CatalogObject.Type.SKU), FieldName = "PartNumber", Condition = "=", FieldValue = PartNumber },
                       };
        }
    }

    public bool IsMaintenanceSku
    {
        get
        {
            //regex test for maintenance sku type - return true
            System.Text.RegularExpressions.Regex reg = new("^(Maintenance(?:\\sUpgrade)?)$|^(License\\s\\+\\sMaintenance$)");
            var result = reg.Match(this.SKUType ?? string.Empty);

            return result.Success;
        }
    }
    #endregion

    #region IEquatable<IGscCatalogObject> Members

    /// <summary>
    /// IEquatable IGscCatalogObject interface method that is used by the Catalog Enlistment process to load the SKU definition into CMDB
    /// </summary>
    public bool Equals(IGscCatalogObject other)
    {
        if (this.GscId != null && other.GscId != null)
        {
            return string.Equals(this.GscId, other.GscId, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(this.PartNumber, ((Sku)other).PartNumber, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        if (obj is Sku)
            return Equals(obj as IGscCatalogObject);
        else
            return false;

    }

    public override int GetHashCode()
    {
        if (this.PartNumber != null)
        {
            // equality may rest on GscId or on PartNumber alone, so every sku shares one hash value
            return 0;
        }

        return 0;
    }
    #endregion
}
