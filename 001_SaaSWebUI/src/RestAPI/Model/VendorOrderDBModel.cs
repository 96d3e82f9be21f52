/*
 * Flattens one order row into strings: the purchase order's submission date, PO and requisition
 * numbers, status, currency, amount and vendor, the SRNo, the requester's first and last name, the
 * item's subtype, name, model and part number, and the shipping address.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorOrderDBModel
    {
        public string DateSubmitted { get; set; }
        public string PONumber { get; set; }
        public string RequisitionNumber { get; set; }
        public string POStatus { get; set; }
        public string Currency { get; set; }
        public string POAmount { get; set; }
        public string Vendor { get; set; }
        public string SRNo { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Cost and quantity, like the date and amount above, are held as strings, not numbers.
        /// </summary>
        public string CostPerUnit { get; set; }
        public string AssetSubType { get; set; }
        public string ItemName { get; set; }
        public string ItemModel { get; set; }
        public string PartNumber { get; set; }
        public string Quantity { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
    }
}
