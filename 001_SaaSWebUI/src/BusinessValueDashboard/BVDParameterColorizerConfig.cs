/*
 * Shape of the colorizer settings that GetColorizerConfig parses from JSON: an expression plus a
 * list of intervals, each with a min, a max and a color.
 */
namespace SaaS.WebUI.BusinessValueDashboard
{
    public class BVDParameterColorizerConfigInterval
    {
        public double minValue { get; set; }
        public double maxValue { get; set; }
        public string color { get; set; }
    }

    public class BVDParameterColorizerConfig
    {
        public string expression { get; set; }

        public System.Collections.Generic.List<BVDParameterColorizerConfigInterval> intervals;
    }
}
