/*
 * Holds an order's header: customer, order id, and date and amount as strings, with a currency and
 * a nested shipping address.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorOrderCreationHeaderDTO
    {
        public string CustomerId { get; set; }
        public string OrderId { get; set; }
        public string OrderDate { get; set; }
        public string OrderAmount { get; set; }
        public string Currency { get; set; }
        public VendorOrderShippingAddressDTO ShippingAddress { get; set; }
    }
}
