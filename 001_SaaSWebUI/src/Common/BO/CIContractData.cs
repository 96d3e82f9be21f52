/*
 * Data holders for contracts and their line items, plus a wrapper that pairs a tenant, an
 * operation type and an object type with an untyped field payload.
 */
using System;
using DataLayer.Mapping;

namespace SaaS.WebUI.Common.BO
{public class CIContractData
{
  
  public string DirectoryFullPath;
  public DateTime? ExpiryDate;
  public string ExternalId;
  public string InternalId;
  public DateTime? DateSigned;
  public string Vendor;
  public string RecId;
  /// <summary>
  /// Nullable, so an absent notice period stays distinct from zero days.
  /// </summary>
  public int? TerminationNoticeDays;
  public string GoverningLaw;
  
  
}


public class Wrapper {
  public string TenantId;
  public string OperationType;
  public string ObjectType;
  /// <summary>
  /// Typed as object, so a field payload of any shape can be carried.
  /// </summary>
  public object Fields;
  
}


public class CIContractLineItemData
{
 
  public string RecId;
  public string ContractRecId;
  public string LineItemType;
  public DateTime? PurchaseDate;
  public int? Quantity;
  public string SupplierSKU;
  public CurrencyField InitialUnitCost;
  public CurrencyField InitialTotalCost;
  public string SoftwareVersion;
  public string SoftwareManufacturer;
  public DateTime? EffectiveDate;
  public DateTime? EndDate;
  public string LicenseMetricType;
  public string EntitlementDetail;
  public string EntitlementType;
  public string SoftwareTitle;
  public string SoftwareEdition;
  public string OrganizationalUnit;
  public string LCMUniqueId;
  
}
}
