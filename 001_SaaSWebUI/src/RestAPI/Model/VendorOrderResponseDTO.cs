/*
 * Returns a status code, an untyped status message, an error message and the order's line items.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorOrderResponseDTO
    {
        public string StatusCode { get; set; }
        public object StatusMessage { get; set; }
        public string ErrorMessage { get; set; }
        public List<VendorOrderLineItemsDTO> OrderLineItems { get; set; }
    }
}
