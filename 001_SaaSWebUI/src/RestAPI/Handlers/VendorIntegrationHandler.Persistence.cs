using System;
using System.Collections.Generic;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class VendorIntegrationHandler
    {
        public void AddAuditLogs(VendorOrderDBModel vendorOrderDBModel, string payload, string logId, string transactionName, string transactionType)
        {
            if (_isTestCaseOverrideReqd)
                return;
            _logAccess.LogInfo(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext),
                $"Vendor order audit [{logId}] {transactionName}/{transactionType} PO: {vendorOrderDBModel?.PONumber} SR: {vendorOrderDBModel?.SRNo} Vendor: {vendorOrderDBModel?.Vendor} Payload: {payload}");
        }

        public string GetCountryCodes(string country)
        {
            if (string.IsNullOrEmpty(country))
                return country;

            using (var con = new global::DataLayer.Connection(SessionContext))
            {
                var query = new global::DataLayer.Query
                {
                    Connection = con
                };
                query.AddTable(new global::DataLayer.QuerySyntax.Table("AddressCountry", "v1"));
                query.AddFields("v1.countryLong", "v1.CountryShort");

                foreach (var c in query)
                {
                    var countryLong = c.tf["v1.countryLong"].FetchString();
                    var countryShort = c.tf["v1.CountryShort"].FetchString();
                    if (string.Equals(countryLong, country, StringComparison.OrdinalIgnoreCase) || string.Equals(countryShort, country, StringComparison.OrdinalIgnoreCase))
                        return string.IsNullOrWhiteSpace(countryShort) ? country : countryShort;
                }
            }
            return country;
        }

        public Dictionary<string, string> GetContactDetails(string srNo)
        {
            if (string.IsNullOrEmpty(srNo))
                throw new ArgumentNullException(nameof(srNo));
            throw new NotImplementedException();
        }

        public void UpdatePurchaseOrderAndServiceRequestLink(string poNumber, string srNo)
        {
            if (string.IsNullOrEmpty(poNumber))
                throw new ArgumentNullException(nameof(poNumber));
            throw new NotImplementedException();
        }

        public void UpdatePurchaseOrderStatus(string requisitionNumber, string status)
        {
            if (string.IsNullOrEmpty(requisitionNumber))
                throw new ArgumentNullException(nameof(requisitionNumber));
            throw new NotImplementedException();
        }
    }
}
