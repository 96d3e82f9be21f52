/*
 * Data shapes for a dashboard report: a configuration template lists parameter templates, each of
 * which can be turned into a report parameter item by copying its settings. Report results carry
 * period items labelled by month and year, plus per-parameter dictionaries of values and colours.
 * The only logic lives in the conversion extension, the month labels and GetParameterDescription;
 * the other types are plain property bags.
 */
using SaaS.WebUI.StandardMetadata;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SaaS.WebUI.BusinessValueDashboard
{
    public static class BVDParameterItemEx
    {
        /// <summary>
        /// Builds a new report item by copying the listed template settings one by one;
        /// ParameterValues is not set, so it stays null until a caller fills it.
        /// </summary>
        internal static BVDReportParameterDataItem ToParameterReportDataItem(this BVDParameterTemplateItem parameterTemplateItem)
        {
            return new BVDReportParameterDataItem
            {
                ParameterRecId = parameterTemplateItem.ParameterRecId,
                ParameterName = parameterTemplateItem.ParameterName,
                ParameterDesc = parameterTemplateItem.ParameterDesc,
                DisplayFormat = parameterTemplateItem.DisplayFormat,
                SortOrder = parameterTemplateItem.SortOrder,
                SuffixSymbol = parameterTemplateItem.SuffixSymbol,
                Symbol = parameterTemplateItem.Symbol,
                IsCalculated = parameterTemplateItem.IsCalculated,
                CalculationType = parameterTemplateItem.CalculationType,
                CalculationConfig = parameterTemplateItem.CalculationConfig
            };
        }
    }

    public class BVDReportData
    {
        /// <summary>
        /// Indicates whether the API call succeeded or not.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// The message would be the error message when Success is false.
        /// </summary>
        public string Message { get; set; }
        public List<BVDReportDataPeriodItem> DataPeriodItems { get; set; }
        public List<BVDReportDataParameterItems> ParameterValues { get; set; }
        public List<BVDReportDataParameterItems> ParameterColors { get; set; }
    }

    public class BVDReportDataPeriodItem
    {
        /// <summary>
        /// Must be 1 to 13, because GetMonthName throws ArgumentOutOfRangeException outside that
        /// range; the default of 0 therefore makes MonthName and MonthYear throw until Month is
        /// set.
        /// </summary>
        internal int Month { get; set; }
        public int Year { get; set; }
        public string MonthName
        {
            get
            {
                // Uses the current thread culture, so the same period can render with different
                // month names for different users.
                return CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Month);
            }
        }
        public string MonthYear
        {
            get
            {
                // Joins the month name and the year with a hyphen, e.g. Month 3 under an English
                // culture gives "March-" followed by the year digits.
                return MonthName + "-" + Year.ToString();
            }
        }
    }

    public class BVDReportDataItem : BVDReportDataPeriodItem
    {
        public decimal Value { get; set; }
        public string Color { get; set; }
    }

    public class BVDReportParameterDataItem : BVDParameterTemplateItem
    {
        /// <summary>
        /// Left null by ToParameterReportDataItem; callers fill it with one entry per period before
        /// it is read.
        /// </summary>
        public List<BVDReportDataItem> ParameterValues;
    }

    /// <summary>
    /// This serves as a key-value pair to store report data for a single parameter (e.g. number of service requests)
    /// where the key corresponds to the period, and the value is the data value of a specific period.
    /// ParameterName, in this case, is the number of service requests.
    /// </summary>
    public class BVDReportDataParameterItems : Dictionary<string, object>
    {
        public string ParameterName;
    }

    public class BVDReportTypeItem
    {
        public string RecId { get; set; }
        public string Name { get; set; }
        public string Settings { get; set; }
    }


    class BVDSearchConfig
    {
        public string Object { get; set; }
        public string SearchId { get; set; }
        public string AggregateBy { get; set; }
        public string AggregateField { get; set; }
        public string GroupBy { get; set; }
        public string DateRangeField { get; set; }
    }

    public class BVDDisplayFormatItem
    {
        public string RecId { get; set; }
        public string Name { get; set; }
        public string DisplayFormat { get; set; }
        public string Symbol { get; set; }
        public bool SuffixSymbol { get; set; }
        public string DefaultName { get; set; }
    }

    public class BVDCalculationTypeItem
    {
        public string RecId { get; set; }
        public string Name { get; set; }
        public string DefaultName { get; set; }
    }

    public class BVDConfigTemplate
    {
        public string TemplateRecId { get; set; }
        public string ReportType { get; set; }
        public List<BVDParameterTemplateItem> Parameters { get; set; }
        
        /// <summary>
        /// Returns the description of the first parameter whose name matches exactly (the == string
        /// comparison is case-sensitive). A null Parameters list or no match gives an empty string,
        /// while a match whose description is null still returns that null.
        /// </summary>
        internal string GetParameterDescription(string parameterName)
        {
            if (Parameters != null)
            {
                var parameterItem = Parameters
                    .FirstOrDefault(item => item.ParameterName == parameterName);
                if (parameterItem != null)
                {
                    return parameterItem.ParameterDesc;
                }
            }
            return string.Empty;
        }
    }
}
