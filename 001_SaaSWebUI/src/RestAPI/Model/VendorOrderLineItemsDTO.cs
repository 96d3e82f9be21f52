/*
 * Describes one order line: its number, part number and unit price as strings, an integer
 * quantity, and an order reference.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorOrderLineItemsDTO
    {
        public string LineNumber { get; set; }
        public string CDWPartNumber { get; set; }
        public string UnitPrice { get; set; }
        public int Quantity { get; set; }
        public string CDWOrderReference { get; set; }
    }
}
