/*
 * A report id and parameter name pair, which SaveParameter matches to choose between insert and
 * update.
 */
namespace SaaS.WebUI.BusinessValueDashboard
{
    public class BVDParameterInstanceItem
    {
        public string ReportId { get; set; }

        public string ParameterName { get; set; }
    }
}
