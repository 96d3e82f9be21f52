/*
 * Database work for the vendor integration handler, all run under the handler's SessionContext. It
 * writes vendor order audit entries to the log and turns a country name into its short code from
 * AddressCountry. It also gathers a service request's address parameters into a dictionary and
 * links or updates purchase orders. The raw SQL statements go through Execute and AddParameter,
 * which bind every value as a string parameter and send a null value as DBNull.
 */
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
            // When the test-case override flag is set, no audit entry is written.
            if (_isTestCaseOverrideReqd)
                return;
            // The model's fields use null-conditional access, so a null model still produces an
            // entry, with empty PO, SR and vendor parts.
            _logAccess.LogInfo(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext),
                $"Vendor order audit [{logId}] {transactionName}/{transactionType} PO: {vendorOrderDBModel?.PONumber} SR: {vendorOrderDBModel?.SRNo} Vendor: {vendorOrderDBModel?.Vendor} Payload: {payload}");
        }

        public string GetCountryCodes(string country)
        {
            // Null or empty input is returned unchanged without opening a connection.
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
                    // Either the long or the short name may match, ignoring case, and the first
                    // matching row wins. With a row ("Canada", "CA"), both "canada" and "ca"
                    // return "CA". A blank short code returns the input as given, as does no match
                    // at all.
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
            // the delivery address is asked for on the request: its parameters by name
            var details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "IsDelivertoOffice", "false" } };
            // These keys are seeded with empty values so that they exist even when the request has
            // none of those parameters.
            foreach (var name in new[] { "State", "AddressLine1", "AddressCity", "AddressPostalCode", "AddressCountry" })
                details[name] = string.Empty;
            using (var connection = new global::DataLayer.Connection(SessionContext))
            using (var command = connection.CreateCommand())
            {
                // The request number is cast to text to compare it with the string parameter. Rows
                // come in SequenceNum order, so when a parameter name repeats, the last one in
                // sequence wins.
                command.CommandText = "select p.ParameterName, p.ParameterValue from ServiceReqParam p inner join ServiceReq s on s.RecId = p.ParentLink_RecID"
                    + " where cast(s.ServiceReqNumber as nvarchar(20)) = @srNo order by p.SequenceNum";
                AddParameter(command, "@srNo", srNo);
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        details[Convert.ToString(reader[0])] = Convert.ToString(reader[1]);
                }
            }
            return details;
        }

        public void UpdatePurchaseOrderAndServiceRequestLink(string poNumber, string srNo)
        {
            if (string.IsNullOrEmpty(poNumber))
                throw new ArgumentNullException(nameof(poNumber));
            // The subquery looks up the purchase order's RecId by PONumber; when none matches it
            // yields NULL, and the category is still set. srNo is not checked, so a null one binds
            // as NULL and matches no row.
            Execute("update ServiceReq set PurchaseOrderLink_RecID = (select RecId from PurchaseOrder where PONumber = @poNumber), PurchaseOrderLink_Category = 'PurchaseOrder'"
                + " where cast(ServiceReqNumber as nvarchar(20)) = @srNo", "@poNumber", poNumber, "@srNo", srNo);
        }

        public void UpdatePurchaseOrderStatus(string requisitionNumber, string status)
        {
            if (string.IsNullOrEmpty(requisitionNumber))
                throw new ArgumentNullException(nameof(requisitionNumber));
            // Every purchase order with this requisition number gets the status, and a null status
            // is written as NULL.
            Execute("update PurchaseOrder set Status = @status where RequisitionNumber = @requisitionNumber", "@status", status, "@requisitionNumber", requisitionNumber);
        }

        private void Execute(string sql, params string[] namesAndValues)
        {
            using (var connection = new global::DataLayer.Connection(SessionContext))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // The array is read as name, value pairs: ("@a", "1", "@b", "2") adds @a = "1" and
                // @b = "2".
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    AddParameter(command, namesAndValues[i], namesAndValues[i + 1]);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private static void AddParameter(System.Data.Common.DbCommand command, string name, string value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // Every value is bound as DbType.String, whatever the column's type.
            parameter.DbType = System.Data.DbType.String;
            parameter.Value = (object)value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
