/*
 * A single license model parameter record: a Parameter/Value pair tied to its owning license model
 * through FRS_LM_LicenseModelLink. CmdbValues gives the fields written to CMDB, keyed by field
 * name, while GscValues always throws. UniqueSearchConditions builds two equality conditions, one
 * on the parameter name and one on the link's RecID field, which together pick out one record.
 * Equality compares GscId when both sides have one; otherwise it requires both the parameter name
 * and the link to match, ignoring case.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Catalog;

/// <summary>
/// This class represents one and only gsc record of type License Model Parameter. It is a full copy of the LicenseModelParameter offering from the Catalog Service.
/// </summary>
[Serializable]
public class LicenseModelParameter : IGscCatalogObject, ICatalogObjectId, ICatalogPagingSearchRecord, IEquatable<IGscCatalogObject>
{
    #region Relationship
    /// <summary>
    /// defines relationship of LicenseModelParameter (self) to LicenseModel.
    /// </summary>
    public const string LicenseModelParameterAssocLicenseModel = "FRS_LM_LicenseModelParameterAssocFRS_LM_LicenseModel";
    #endregion

    #region Properties
    /// <summary>
    /// Link to the owning license model. It is searched as FRS_LM_LicenseModelLink_RecID in
    /// UniqueSearchConditions and, together with Parameter, decides the fallback equality.
    /// </summary>
    public string FRS_LM_LicenseModelLink
    {
        get;
        set;
    }

    public string Parameter
    {
        get;
        set;
    }

    public string Value
    {
        get;
        set;
    }

    /// <summary>
    /// property RecId method of ICatalogObjectId
    /// </summary>
    public string RecId { get; set; }

    public DateTime? GscLastModDateTime { get; set; }

    public bool? IsUserCreated { get; set; }

    /// <summary>
    /// property GscId method of ICatalogObjectId
    /// </summary>
    public string GscId { get; set; }

    public bool IsGscRecord { get; set; }

    public int RowNumber { get; set; }


    public IEnumerable<KeyValuePair<string, System.Object>> CmdbValues
    {
        get
        {
            // A new dictionary is built on every read, so changing the returned pairs never
            // changes this object. Null properties appear with null values.
            return new Dictionary<string, System.Object>()
                       {
                           {"GscId", GscId},
                           {"GscLastModDateTime", GscLastModDateTime},
                           {"FRS_LM_LicenseModelLink", FRS_LM_LicenseModelLink},
                           {"Parameter", Parameter},
                           {"Value", Value}
                       };
        }
    }

    public IEnumerable<KeyValuePair<string, System.Object>> GscValues
    {
        get
        {
            // Every read throws InvalidOperationException for this type.
            throw new InvalidOperationException("GscValues cannot be applied on type " + GetType());
        }
    }
    public GscSearchCondition[] UniqueSearchConditions
    {
        get
        {
            //parameter name and license model link are required for a unique license model parameter
            return new GscSearchCondition[]
                       {
                           new() { TableRef = CatalogObject.GetTableRefFromType(CatalogObject.Type.LicenseModelParameter), FieldName = "Parameter", Condition = "=", FieldValue = Parameter },
                           new() { TableRef = CatalogObject.GetTableRefFromType(CatalogObject.Type.LicenseModelParameter), FieldName = "FRS_LM_LicenseModelLink_RecID", Condition = "=", FieldValue = FRS_LM_LicenseModelLink }
                       };
        }
    }
    #endregion

    #region IEquatable<IGscCatalogObject> Members
    public bool Equals(IGscCatalogObject other)
    {
        if (this.GscId != null && other.GscId != null)
        {
            return string.Equals(this.GscId, other.GscId, StringComparison.OrdinalIgnoreCase);
        }
        // This fallback runs when either GscId is null. The cast throws InvalidCastException if
        // other is not a LicenseModelParameter. Both fields must match ignoring case, and two
        // nulls count as equal.
        return (string.Equals(this.Parameter, ((LicenseModelParameter)other).Parameter, StringComparison.OrdinalIgnoreCase) && string.Equals(this.FRS_LM_LicenseModelLink, ((LicenseModelParameter)other).FRS_LM_LicenseModelLink, StringComparison.OrdinalIgnoreCase));
    }
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (obj is LicenseModelParameter)
        {
            return this.Equals(obj as IGscCatalogObject);
        }
        else
        {
            // Unlike Equals(object) on the other catalog types, a non-null object of a different
            // type throws here instead of returning false.
            throw new InvalidCastException("The argument 'obj' is not a License model parameter.");
        }
    }

    public override int GetHashCode()
    {
        if (this.Parameter != null)
        {
            return this.Parameter.GetHashCode();
        }

        return 0;
    }
    #endregion
}
