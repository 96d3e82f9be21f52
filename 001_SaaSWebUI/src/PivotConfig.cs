/*
 * Holds a pivot layout of two left-axis levels, two top-axis levels and a measure, set in that
 * order by the five-argument constructor or left null by the empty one.
 */
using System.Web;

namespace SaaS.WebUI
{
    public class PivotConfig
    {
        public string LeftLevel1 { get; set; }
        public string LeftLevel2 { get; set; }
        public string TopLevel1 { get; set; }
        public string TopLevel2 { get; set; }
        public string Measure { get; set; }

        public PivotConfig(string la1, string la2, string ta1, string ta2, string meas)
        {
            LeftLevel1 = la1;
            LeftLevel2 = la2;
            TopLevel1 = ta1;
            TopLevel2 = ta2;
            Measure = meas;
        }

        public PivotConfig()
        {
        }
    }
}
