/*
 * Serializable wrapper around a report list, created empty so callers can AddRange straight away.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Report
{
    [Serializable]
    public class ReportList
    {
        public List<ReportItem> ReportListItem { get; set; } = new List<ReportItem>();
    }
}
