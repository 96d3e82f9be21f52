/*
 * Holds a shipping recipient's first and last name and a single address line, with street, city,
 * state, postal code and country, all as strings.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorOrderShippingAddressDTO
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address1 { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }
}
