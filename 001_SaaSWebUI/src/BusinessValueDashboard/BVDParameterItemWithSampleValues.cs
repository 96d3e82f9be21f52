/*
 * Adds decimal values for small, midsize and large companies, a baseline and a value, which
 * InsertParameter writes to matching columns.
 */
namespace SaaS.WebUI.BusinessValueDashboard
{
    public class BVDParameterItemWithSampleValues : BVDParameterTemplateItem
    {
        public decimal ValueForSmallCo { get; set; }

        public decimal ValueForMediumCo { get; set; }

        public decimal ValueForLargeCo { get; set; }

        public decimal BaselineValue { get; set; }

        public decimal Value { get; set; }
    }
}
