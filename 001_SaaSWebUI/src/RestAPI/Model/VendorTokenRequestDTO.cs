/*
 * Gathers the fields of a vendor token request: customer, client credentials and grant type, the
 * token and order API addresses, the vendor, the tenant and a PO number.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorTokenRequestDTO
    {
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string GrantType { get; set; }
        public string TokenApi { get; set; }
        public string OrderAPI { get; set; }
        public string VendorName { get; set; }
        public string TenantId { get; set; }
        public string PONumber { get; set; }
    }
}
