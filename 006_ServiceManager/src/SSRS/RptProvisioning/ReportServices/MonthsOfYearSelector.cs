
/*
 * One flag per calendar month, selecting the months in which a MonthlyRecurrence or
 * MonthlyDOWRecurrence applies. All twelve flags start false until they are set.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class MonthsOfYearSelector
    {
        public bool January { get; set; }

        public bool February { get; set; }

        public bool March { get; set; }

        public bool April { get; set; }

        public bool May { get; set; }

        public bool June { get; set; }

        public bool July { get; set; }

        public bool August { get; set; }

        public bool September { get; set; }

        public bool October { get; set; }

        public bool November { get; set; }

        public bool December { get; set; }
    }
}
