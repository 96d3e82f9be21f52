/*
 * Serializable bundle of a report's schedule editing state: the report, its parameter values,
 * schedule, delivery settings, SSRS report parameters and any subscription error text.
 */
using System;
using SaaS.WebUI.Context;
using ServiceManager.SSRS.RptProvisioning.ReportServices;

namespace SaaS.WebUI.Report
{
    [Serializable]
    public class RptSchedule
    {
        public ReportItem RptItem { get; set; }

        public RptParamValues RptparamValues { get; set; }

        public RptScheduleValue RptScheduleValue { get; set; }

        public DistributionSettings RptExtSettings { get; set; }

        public ReportParameter[] ExternalRptparameter { get; set; }

        public string SubscriptionError { get; set; }
    }
}
