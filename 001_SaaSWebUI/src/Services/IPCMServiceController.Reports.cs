/*
 * Service entry points that each build a session context from tenantId and sessionKey, then act on
 * that tenant's data. They publish and unlock report templates, read a certificate and WiFi
 * settings, and push contract and contract line item data to the SpendIntelligence queue. The
 * contract methods read through ReadContracts and ReadLineItems and send each object as one JSON
 * message through SendToSB. Each query opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.WebUI.Common.BO;

namespace SaaS.WebUI.Services
{
    public partial class IPCMServiceController
    {
        // Publishes the report definition to the tenant's report folder under the given name, as the report upload does.
        public string AddReport(string sessionKey, string tenantId, string reportId, byte[] report)
        {
            SessionContext context = GetContext(tenantId, sessionKey);
            // The report-admin check runs before the content check, so a caller without rights
            // fails on rights even when the upload is empty.
            SaaS.WebUI.Report.ReportHelper.ReportTemplateAdminAssert(context);
            if (report == null || report.Length == 0)
            {
                throw new SaaSException(S._S("Uploaded Report has no Content!"));
            }

            // Publishing goes through the current HTTP context; the method returns the reportId it
            // was given.
            SaaS.WebUI.Report.ReportHelper.PublishReportResults(System.Web.HttpContext.Current, context, report, reportId, null);
            return reportId;
        }

        // Takes the lock off the tenant's saved report reportId (named reportName), so that the report designer can change it again.
        public string UnlockReport(string sessionKey, string tenantId, string reportName, string reportId)
        {
            SessionContext context = GetContext(tenantId, sessionKey);
            SaaS.WebUI.Report.ReportHelper.ReportTemplateAdminAssert(context);
            using (var connection = new DataLayer.Connection(context))
            using (var update = new DataLayer.Update("Frs_def_reports") { Connection = connection })
            {
                // Only the lock flag changes, and the row must match both Id and Name.
                update.SetValue("IsLocked", false);
                update.AddWhere(r => r.tf["Id"] == reportId && r.tf["Name"] == reportName);
                // Zero affected rows means no report has that Id and Name pair, which is reported
                // as not found.
                if (update.Execute() == 0)
                {
                    throw new SaaSException(S._S("Report is not found"));
                }
            }

            return reportId;
        }

        // The tenant's certificate whose CertificateID is the given name (null when none is).
        public BRADALINCertificate GetCertificateData(string sessionKey, string tenantId, string certificateName)
        {
            SessionContext context = GetContext(tenantId, sessionKey);
            using (var connection = new DataLayer.Connection(context))
            using (var query = new DataLayer.Query { Connection = connection })
            {
                query.AddTable("Frs_Certificate");
                query.AddFields("RecId", "CertificateID", "CertificatePassword", "CertificateCategory", "CertificateExpirationDate", "Certificate",
                    "Certificate_FileName", "Certificate_FileType", "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime", "ReadOnly");
                query.AddWhere(r => r.tf["CertificateID"] == certificateName);
                // Returns only the first matching certificate, or null when none matches.
                // GetValueOrDefault turns missing dates into DateTime.MinValue and a missing
                // ReadOnly into false.
                return query.Select(r => new BRADALINCertificate
                {
                    RecId = r.tf["RecId"].FetchString(),
                    CertificateID = r.tf["CertificateID"].FetchString(),
                    CertificatePassword = r.tf["CertificatePassword"].FetchString(),
                    CertificateCategory = r.tf["CertificateCategory"].FetchString(),
                    CertificateExpirationDate = r.tf["CertificateExpirationDate"].FetchDateTime().GetValueOrDefault(),
                    Certificate = r.tf["Certificate"].FetchByteArray(),
                    Certificate_FileName = r.tf["Certificate_FileName"].FetchString(),
                    Certificate_FileType = r.tf["Certificate_FileType"].FetchString(),
                    CreatedBy = r.tf["CreatedBy"].FetchString(),
                    CreatedDateTime = r.tf["CreatedDateTime"].FetchDateTime().GetValueOrDefault(),
                    LastModBy = r.tf["LastModBy"].FetchString(),
                    LastModDateTime = r.tf["LastModDateTime"].FetchDateTime().GetValueOrDefault(),
                    ReadOnly = r.tf["ReadOnly"].FetchBool().GetValueOrDefault()
                }).FirstOrDefault();
            }
        }

        // The WiFi networks of the settings record settingsRecId (its children by ParentLink_RecID).
        public List<WiFiConfiguration> GetWiFiConfiguration(string sessionKey, string tenantId, string settingsRecId)
        {
            SessionContext context = GetContext(tenantId, sessionKey);
            using (var connection = new DataLayer.Connection(context))
            using (var query = new DataLayer.Query { Connection = connection })
            {
                query.AddTable("Frs_WiFiConfiguration");
                query.AddFields("NetworkName", "Password", "Encryption");
                query.AddWhere(r => r.tf["ParentLink_RecID"] == settingsRecId);
                // Sorted in memory after reading, by network name regardless of case.
                return query.Select(r => new WiFiConfiguration
                {
                    NetworkName = r.tf["NetworkName"].FetchString(),
                    Password = r.tf["Password"].FetchString(),
                    Encryption = r.tf["Encryption"].FetchString()
                }).OrderBy(w => w.NetworkName, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        // SpendIntelligence reads the tenant's contracts and their line items from this service bus queue.
        public const string SpendIntelligenceQueue = "SpendIntelligence";

        /// <summary>
        /// Columns selected by ReadContracts; every column that ReadContracts reads must be listed
        /// here.
        /// </summary>
        private static readonly string[] ContractFields = { "RecId", "DirectoryFullPath", "ExpiryDate", "ExternalId", "InternalId", "DateSigned", "Vendor", "TerminationNoticeDays", "GoverningLaw" };

        /// <summary>
        /// Columns selected by ReadLineItems. The _Currency columns are selected alongside their
        /// amounts, and those amounts are read through CurrencyField.Read rather than a plain
        /// fetch.
        /// </summary>
        private static readonly string[] LineItemFields =
        {
            "RecId", "ContractRecId", "LineItemType", "PurchaseDate", "Quantity", "SupplierSKU", "InitialUnitCost", "InitialUnitCost_Currency", "InitialTotalCost",
            "InitialTotalCost_Currency", "SoftwareVersion", "SoftwareManufacturer", "EffectiveDate", "EndDate", "LicenseMetricType", "EntitlementDetail",
            "EntitlementType", "SoftwareTitle", "SoftwareEdition", "OrganizationalUnit", "LCMUniqueId"
        };

        /// <summary>
        /// Always limited to CI rows of type Contract. A null recId returns every contract; any
        /// other value, even an empty string, filters on RecId.
        /// </summary>
        private static List<CIContractData> ReadContracts(DataLayer.ISessionContext context, string recId)
        {
            using (var connection = new DataLayer.Connection(context))
            using (var query = new DataLayer.Query { Connection = connection })
            {
                query.AddTable("CI");
                query.AddFields(ContractFields);
                query.AddWhere(r => r.tf["CIType"] == "Contract");
                if (recId != null)
                {
                    query.AddWhere(r => r.tf["RecId"] == recId);
                }

                // Nullable dates and ints stay null here, unlike in the certificate read.
                return query.Select(r => new CIContractData
                {
                    RecId = r.tf["RecId"].FetchString(),
                    DirectoryFullPath = r.tf["DirectoryFullPath"].FetchString(),
                    ExpiryDate = r.tf["ExpiryDate"].FetchDateTime(),
                    ExternalId = r.tf["ExternalId"].FetchString(),
                    InternalId = r.tf["InternalId"].FetchString(),
                    DateSigned = r.tf["DateSigned"].FetchDateTime(),
                    Vendor = r.tf["Vendor"].FetchString(),
                    TerminationNoticeDays = r.tf["TerminationNoticeDays"].FetchInt(),
                    GoverningLaw = r.tf["GoverningLaw"].FetchString()
                }).ToList();
            }
        }

        /// <summary>
        /// field names the column compared with value, and a null value reads every line item; for
        /// example, ("ContractRecId", id) returns one contract's items.
        /// </summary>
        private static List<CIContractLineItemData> ReadLineItems(DataLayer.ISessionContext context, string field, string value)
        {
            using (var connection = new DataLayer.Connection(context))
            using (var query = new DataLayer.Query { Connection = connection })
            {
                query.AddTable("ContractLineItem");
                query.AddFields(LineItemFields);
                if (value != null)
                {
                    query.AddWhere(r => r.tf[field] == value);
                }

                return query.Select(r => new CIContractLineItemData
                {
                    RecId = r.tf["RecId"].FetchString(),
                    ContractRecId = r.tf["ContractRecId"].FetchString(),
                    LineItemType = r.tf["LineItemType"].FetchString(),
                    PurchaseDate = r.tf["PurchaseDate"].FetchDateTime(),
                    Quantity = r.tf["Quantity"].FetchInt(),
                    SupplierSKU = r.tf["SupplierSKU"].FetchString(),
                    InitialUnitCost = DataLayer.Mapping.CurrencyField.Read(r.tf, "InitialUnitCost", context),
                    InitialTotalCost = DataLayer.Mapping.CurrencyField.Read(r.tf, "InitialTotalCost", context),
                    SoftwareVersion = r.tf["SoftwareVersion"].FetchString(),
                    SoftwareManufacturer = r.tf["SoftwareManufacturer"].FetchString(),
                    EffectiveDate = r.tf["EffectiveDate"].FetchDateTime(),
                    EndDate = r.tf["EndDate"].FetchDateTime(),
                    LicenseMetricType = r.tf["LicenseMetricType"].FetchString(),
                    EntitlementDetail = r.tf["EntitlementDetail"].FetchString(),
                    EntitlementType = r.tf["EntitlementType"].FetchString(),
                    SoftwareTitle = r.tf["SoftwareTitle"].FetchString(),
                    SoftwareEdition = r.tf["SoftwareEdition"].FetchString(),
                    OrganizationalUnit = r.tf["OrganizationalUnit"].FetchString(),
                    LCMUniqueId = r.tf["LCMUniqueId"].FetchString()
                }).ToList();
            }
        }

        /// <summary>
        /// Each message wraps the tenant, operation type, object type and the object itself in a
        /// Wrapper, serializes it with Newtonsoft.Json and sends it to the SpendIntelligence queue.
        /// </summary>
        private static void SendToSB(string tenantId, string operationType, string objectType, object fields)
        {
            AzureServiceBusStandIn.ServiceBusQueues.Send(SpendIntelligenceQueue, Newtonsoft.Json.JsonConvert.SerializeObject(
                new Wrapper { TenantId = tenantId, OperationType = operationType, ObjectType = objectType, Fields = fields }));
        }

        // The inserted or updated contract recId as it is now (a deleted one by its RecId alone).
        public void SendContractDataToSB(string sessionKey, string tenantId, string recId, string operationType, DataLayer.ISessionContext context)
        {
            // A null recId becomes an empty string, which still filters on RecId. Unless some
            // contract has an empty RecId, the message then carries an empty contract whose RecId
            // is null.
            SendToSB(tenantId, operationType, "CI#Contract", ReadContracts(context, recId ?? String.Empty).FirstOrDefault() ?? new CIContractData { RecId = recId });
        }

        // The inserted or updated contract line item recId as it is now (a deleted one by its RecId alone).
        public void SendContractLineItemDataToSB(string sessionKey, string tenantId, string recId, string operationType, DataLayer.ISessionContext context)
        {
            // Line items use the same fallback, matched by their own RecId.
            SendToSB(tenantId, operationType, "ContractLineItem#", ReadLineItems(context, "RecId", recId ?? String.Empty).FirstOrDefault() ?? new CIContractLineItemData { RecId = recId });
        }

        // Every contract of the tenant, each followed by its line items (recId names one contract, when given).
        public void SendFullLoadContractDataToSB(string sessionKey, string tenantId, string recId, string operationType, DataLayer.ISessionContext context)
        {
            // A null or empty recId becomes null so that every contract is sent. Each contract
            // message is followed by that contract's own line items, read by ContractRecId.
            foreach (CIContractData contract in ReadContracts(context, String.IsNullOrEmpty(recId) ? null : recId))
            {
                SendToSB(tenantId, operationType, "CI#Contract", contract);
                foreach (CIContractLineItemData item in ReadLineItems(context, "ContractRecId", contract.RecId))
                {
                    SendToSB(tenantId, operationType, "ContractLineItem#", item);
                }
            }
        }
    }
}
