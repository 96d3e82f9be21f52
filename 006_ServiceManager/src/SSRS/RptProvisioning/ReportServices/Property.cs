
/*
 * Name and text value pair, used for item properties and for search conditions.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class Property
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
