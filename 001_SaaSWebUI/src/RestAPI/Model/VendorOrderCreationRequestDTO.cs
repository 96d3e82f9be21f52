/*
 * Combines one order header with the list of that order's line items.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorOrderCreationRequestDTO
    {
        public VendorOrderCreationHeaderDTO OrderHeader { get; set; }
        public List<VendorOrderLineItemsDTO> OrderLines { get; set; }
    }
}
