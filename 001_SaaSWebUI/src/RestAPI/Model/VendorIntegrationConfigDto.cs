/*
 * Holds a vendor integration record: its audit fields (creator, last modifier, both times and a
 * read-only flag), the customer, the client credentials with the token and order API URLs, and the
 * vendor's name and postal address.
 */
using System;

namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorIntegrationConfigDto
    {
        public string RecId { get; set; }
        public string CreatedBy { get; set; }
        public string LastModBy { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public DateTime LastModDateTime { get; set; }
        public bool ReadOnly { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TokenUrl { get; set; }
        public string OrderApiUrl { get; set; }
        public string VendorName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        /// <summary>
        /// State and country are each kept as a pair of strings, a category and a RecID, rather
        /// than as one value.
        /// </summary>
        public string State_Category { get; set; }
        public string State_RecID { get; set; }
        public string Country_Category { get; set; }
        public string Country_RecID { get; set; }
        public string PostalCode { get; set; }
    }
}
