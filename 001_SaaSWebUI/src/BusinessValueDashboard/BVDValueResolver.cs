/*
 * Computes the monthly values of a report's dashboard parameters over a date range, plus a color
 * per month for each parameter shown in the result. CalculateData clears the cache and settles the
 * dates, then resolves every configured parameter through GetParamValues. GetParamValues stores
 * each result in _paramResults and fills it from a metric search, an evaluated expression or a
 * constant input value. Expression evaluation goes through a BVDFieldResolver that is handed this
 * resolver, and GetParamValues marks a parameter as calculating so that a request for that
 * parameter during its own computation is reported as a cycle. Period keys come from
 * ReportDataPeriodItems, which is built once from the dates, so CheckDateRange has to settle the
 * dates before that property is first read.
 */
using HEAT.ServiceCatalog.Internal;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.Form;
using Ninject.Infrastructure.Language;
using SaaS.WebUI.WorkflowMetadataServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SaaS.WebUI.BusinessValueDashboard
{
    public partial class BVDValueResolver : IBVDValueResolver
    {
        private string _reportId = null;
        /// <summary>
        /// MinValue here and MaxValue below mean "no date given"; CheckDateRange treats these exact
        /// values as unset.
        /// </summary>
        private DateTime _startDate = DateTime.MinValue;
        private DateTime _endDate = DateTime.MaxValue;
        private List<BVDParameterItemWithSampleValues> _configItems = null;
        private DataLayer.ISessionContext _sessionContext = null;
        private bool _isBaselineChange = false;
        private DataLayer.IConnection _connection = null;
        /// <summary>
        /// Cache of computed parameters, keyed by the configuration's parameter name. An entry is
        /// added before its values are computed, which is what lets GetParamValues detect a cycle.
        /// </summary>
        private Dictionary<string, ParameterResult> _paramResults = new Dictionary<string, ParameterResult>();
        /// <summary>
        /// Built on the first read of ReportDataPeriodItems and kept for the life of the instance,
        /// so it reflects the dates as they were at that moment.
        /// </summary>
        private List<BVDReportDataPeriodItem> _reportDataPeriodItems = null;

        public BVDValueResolver(string reportId,
            DateTime startDate, DateTime enDateTime, 
            List<BVDParameterItemWithSampleValues> configItems,
            DataLayer.ISessionContext sessionContext,
            DataLayer.IConnection connection,
            bool isBaselineChange)
        {
            // Only configItems is checked for null; every other argument is stored as given.
            if (configItems == null)
            {
                throw new ArgumentNullException("configItems");
            }

            _reportId = reportId;
            _startDate = startDate;
            _endDate = enDateTime;
            _configItems = configItems;
            _sessionContext = sessionContext;
            _isBaselineChange = isBaselineChange;

            _connection = connection;
        }

        /// <summary>
        /// Looks up the first config item whose name equals baselineParam exactly (case-sensitive)
        /// and returns its BaselineValue, or null when no item matches.
        /// </summary>
        public object GetBaselineValue(string baselineParam)
        {
            object val = null;

            var configItem = _configItems.FirstOrDefault(item => item.ParameterName == baselineParam);
            if (configItem != null)
            {
                val = configItem.BaselineValue;
            }

            return val;
        }

        /// <summary>
        /// Resolves the parameter through the cache, computing it on first use, then returns the
        /// value for one period key such as a MonthYear string. Returns null when that period has
        /// no entry. Throws if the parameter is part of a cycle.
        /// </summary>
        public object GetParamValue(string paramName, string period)
        {
            object val = null;

            ParameterResult res = GetParamValues(paramName);
            if (res != null && res.DictionaryValues.ContainsKey(period))
            {
                val = res.DictionaryValues[period];
            }

            return val;
        }

        public BVDReportData CalculateData()
        {
            // Clearing the cache makes every call recompute all parameters rather than reuse
            // results from an earlier call.
            _paramResults.Clear();

            // When no usable range can be settled, an empty result is returned that still has
            // Success set to true.
            if (!CheckDateRange())
            {
                return new BVDReportData()
                {
                    DataPeriodItems = new List<BVDReportDataPeriodItem>(),
                    ParameterValues = new List<BVDReportDataParameterItems>(),
                    ParameterColors = new List<BVDReportDataParameterItems>(),
                    Success = true
                };
            }

            // Loop Params
            foreach (var conf in _configItems)
            {
                // The return value is discarded; the call is made only to fill _paramResults,
                // including any parameters that are pulled in along the way.
                var res = GetParamValues(conf.ParameterName);
            }

            // Get Param Values
            List<BVDReportDataParameterItems> paramValues = new List<BVDReportDataParameterItems>();
            foreach (var paramResult in _paramResults.Values)
            {
                var confItem = _configItems.FirstOrDefault(item => item.ParameterName == paramResult.Name
                    && item.ShowInResult);

                if (confItem != null)
                {
                    // The whole dictionary is added, so besides one entry per period it carries
                    // the "ParameterName" entry added in GetParamValues.
                    paramValues.Add(paramResult.DictionaryValues);
                }
            }

            // Evalutate colors for Params
            List<BVDReportDataParameterItems> paramColors = new List<BVDReportDataParameterItems>();
            foreach (var paramResult in _paramResults.Values)
            {
                var confItem = _configItems.FirstOrDefault(item => item.ParameterName == paramResult.Name
                    && item.ShowInResult);

                if (confItem != null)
                {
                    paramColors.Add(EvaluteColorForParameter(paramResult, confItem));
                }
            }

            // Reading ReportDataPeriodItems here builds the month list from the dates
            // CheckDateRange settled, unless it was already built earlier in the run.
            var res2 = new BVDReportData()
            {
                DataPeriodItems = ReportDataPeriodItems,
                ParameterColors = paramColors,
                ParameterValues = paramValues,
                Success = true
            };

            return res2;
        }

        /// <summary>
        /// Evaluates the colorizer expression once for each month, then maps each result to the
        /// color of the first matching interval. Returns an empty item set, without even a
        /// "ParameterName" entry, when no colorizer or expression is configured.
        /// </summary>
        private BVDReportDataParameterItems EvaluteColorForParameter(ParameterResult v,
            BVDParameterItemWithSampleValues confItem)
        {
            var colorizerParams = confItem.GetColorizerConfig();

            BVDReportDataParameterItems res = new BVDReportDataParameterItems();

            if (colorizerParams == null || colorizerParams.expression == null)
            {
                return res;
            }

            var paramConfig = GetParamConfig(confItem.ParameterName);
            res.Add("ParameterName", paramConfig.ParameterName);

            // The expression setup is the same as in CalcualateExpressionValues: a dynamic
            // parameter table, a field resolver bound to this instance, and server-side
            // evaluation.
            var dynamicTable = DynamicTable.CreateDynamic(BVDController.MakeTableRef("Frs_BV_Parameter"), _sessionContext);

            DataLayer.IFieldResolver fieldResolver
                = new BVDFieldResolver(this, _configItems, dynamicTable, _sessionContext, _connection);

            DataLayer.ExpressionStatus.Status dynamicTableStatus = new DataLayer.ExpressionStatus.Status(_sessionContext)
            {
                doNotCheckOtherFields = true,
                otherTableDesignator = "This#Form",
                functionEvalContext = DataLayer.ExpressionFunction.EvalContext.Server
            };

            var paramValues
                = InitParameterValuesWithPeriod((period) => ResolveParameterValue(colorizerParams.expression, period,
                    fieldResolver, dynamicTableStatus, _sessionContext, _connection));

            foreach (var c in paramValues)
            {
                double value = Convert.ToDouble(c.Value);

                // Intervals are half-open, min inclusive and max exclusive. With intervals 0–50
                // and 50–100, a value of 50 picks the second interval, and a value of 100 matches
                // neither.
                var color = colorizerParams.intervals.FirstOrDefault(cp => cp.minValue <= value && cp.maxValue > value);
                if (color != null)
                {
                    res.Add(c.Key, color.color);
                }
                else
                {
                    // A month whose value falls in no interval still gets an entry, set to an
                    // empty string.
                    res.Add(c.Key, "");
                }
            }

            return res;
        }

        /// <summary>
        /// Matches case-insensitively and returns the first match, or null when no item has that
        /// name.
        /// </summary>
        private BVDParameterItemWithSampleValues GetParamConfig(string paramName)
        {
            return _configItems.FirstOrDefault(x => x.ParameterName.Equals(paramName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Yields one item per calendar month from the start month to the end month inclusive,
        /// ignoring the day parts. For a start in November and an end in the following February,
        /// the count is 1*12 + (2 − 11 + 1) = 4: November, December, January, February. If the end
        /// month is before the start month, the count is negative and Enumerable.Range throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private List<BVDReportDataPeriodItem> ReportDataPeriodItems
        {
            get
            {
                if (_reportDataPeriodItems == null)
                {
                    _reportDataPeriodItems = new List<BVDReportDataPeriodItem>();
                    var periodTemp = Enumerable.Range(0, (_endDate.Year - _startDate.Year) * 12 + (_endDate.Month - _startDate.Month + 1))
                        .Select(m => new DateTime(_startDate.Year, _startDate.Month, 1).AddMonths(m));

                    foreach (var p in periodTemp)
                    {
                        BVDReportDataPeriodItem item = new BVDReportDataPeriodItem();
                        item.Year = p.Year;
                        item.Month = p.Month;
                        _reportDataPeriodItems.Add(item);
                    }
                }

                return _reportDataPeriodItems;
            }
        }

        private bool CheckDateRange()
        {
            // On a baseline change, or when neither date was supplied, both dates are replaced by
            // the range from GetDateRangeToRecalc. If only one date is a sentinel, no replacement
            // happens and the check below fails.
            if (_isBaselineChange
             || (_startDate == DateTime.MinValue && _endDate == DateTime.MaxValue))
            {
                GetDateRangeToRecalc(out _startDate, out _endDate);
            }

            return !(_startDate == DateTime.MinValue || _endDate == DateTime.MaxValue);
        }

        /// <summary>
        /// Returns the cached result for a parameter, or computes it. Throws with a cycle message
        /// when the parameter is requested again while it is still being computed.
        /// </summary>
        private ParameterResult GetParamValues(string paramName)
        {
            ParameterResult res = null;
            if (_paramResults.ContainsKey(paramName))
            {
                if (_paramResults[paramName].IsCalculating)
                {
                    string errorMsg = GetErrorMessageForCyclicDependency(paramName);

                    throw new Exception(errorMsg);
                }
                else
                {
                    res = _paramResults[paramName];
                }
            }
            else
            {
                try
                {
                    var conf = GetParamConfig(paramName);

                    // The entry is marked calculating and cached before any values are computed,
                    // so a nested request for the same name hits the cycle check above.
                    res = new ParameterResult()
                    {
                        Name = conf.ParameterName,
                        IsCalculating = true
                    };

                    res.AddValue("ParameterName", conf.ParameterName);

                    _paramResults.Add(res.Name, res);

                    // The order of the checks matters: a metric with an empty CalculationConfig
                    // falls past this branch to the expression or input branch.
                    if (conf.IsMetricCalculation && !string.IsNullOrEmpty(conf.CalculationConfig))
                    {
                        res.AddValues(CalculateMetricValues(conf));
                    }
                    else if (conf.IsExpressionCalculation)
                    {
                        res.AddValues(CalcualateExpressionValues(conf));
                    }
                    else
                    {
                        res.AddValues(CalcualateInputParamValues(conf));
                    }
                }
                finally
                {
                    // The flag is cleared even when computation throws. The partly filled entry
                    // stays in the cache until the next CalculateData call.
                    if (res != null)
                    {
                        res.IsCalculating = false;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Lists every other parameter still flagged as calculating, which are the ones higher up
        /// the current chain of nested requests, joined with ", ".
        /// </summary>
        private string GetErrorMessageForCyclicDependency(string paramName)
        {
            StringBuilder dependingParams = new StringBuilder();
            foreach (var val in _paramResults.Values)
            {
                if (!val.Name.Equals(paramName) && val.IsCalculating)
                {
                    if (dependingParams.Length == 0)
                    {
                        dependingParams.Append(val.Name);
                    }
                    else
                    {
                        dependingParams.AppendFormat(", {0}", val.Name);
                    }
                }
            }

            string errorMsg = string.Format("Cannot resolve values for Parameter: {0} as it has cyclic dependency on following parameters. {1}", paramName, dependingParams.ToString());

            return errorMsg;
        }

        /// <summary>
        /// Produces one entry per report month, keyed by MonthYear, holding the boxed decimal the
        /// delegate returns for that key. A null delegate gives 0 for every month.
        /// </summary>
        private Dictionary<string, object> InitParameterValuesWithPeriod(Func<string, decimal> funcGetValue)
        {
            Dictionary<string, object> res = new Ext.Dictionary();
            foreach (var period in ReportDataPeriodItems)
            {
                decimal val = funcGetValue != null ? funcGetValue(period.MonthYear) : 0;
                res.Add(period.MonthYear, val);
            }

            return res;
        }

        private Dictionary<string, object> CalcualateInputParamValues(BVDParameterItemWithSampleValues parameter)
        {
            // Input parameters hold the same constant Value in every month.
            var paramValues = InitParameterValuesWithPeriod((period) => parameter.Value);

            return paramValues;
        }

        private Dictionary<string, object> CalcualateExpressionValues(BVDParameterItemWithSampleValues parameter)
        {
            var dynamicTable = DynamicTable.CreateDynamic(BVDController.MakeTableRef("Frs_BV_Parameter"), _sessionContext);

            DataLayer.IFieldResolver fieldResolver
               = new BVDFieldResolver(this, _configItems, dynamicTable, _sessionContext, _connection);

            DataLayer.ExpressionStatus.Status dynamicTableStatus = new DataLayer.ExpressionStatus.Status(_sessionContext)
            {
                doNotCheckOtherFields = true,
                otherTableDesignator = "This#Form",
                functionEvalContext = DataLayer.ExpressionFunction.EvalContext.Server
            };

            // The same field resolver is reused for every month; ResolveParameterValue sets its
            // current period before each evaluation.
            var paramValues
             = InitParameterValuesWithPeriod((period) => ResolveParameterValue(parameter.CalculationConfig, period,
                    fieldResolver, dynamicTableStatus, _sessionContext, _connection));

            return paramValues;
        }

        /// <summary>
        /// Parses the expression again on each call, that is once per month. Returns 0 when parsing
        /// yields null, when the period is null, or when the result is not a decimal. The resolver
        /// passed in must be a BVDFieldResolver, because of the cast below.
        /// </summary>
        private static decimal ResolveParameterValue(string calculationConfig, string currentPeriod, DataLayer.IFieldResolver fieldResolver,
            DataLayer.ExpressionStatus.Status dynamicTableStatus,
            DataLayer.ISessionContext sessionContext, DataLayer.IConnection connection)
        {
            var md = DataLayer.ExpressionParser2.ParseExpression(calculationConfig, dynamicTableStatus);
            if (md != null && currentPeriod != null)
            {
                ((BVDFieldResolver)fieldResolver).SetCurrentDataPeriod(currentPeriod);

                var resVal = DataLayer.ExpressionEvalContext.GetValue(md,
                    fieldResolver, fieldResolver,
                    sessionContext, connection);

                if (resVal is decimal)
                {
                    return (decimal)resVal;
                }
            }

            return 0;
        }

        private Dictionary<string, object> CalculateMetricValues(BVDParameterItemWithSampleValues parameter)
        {
            var res = new Dictionary<string, object>();

            // CalculationConfig is JSON, and only its keys that match BVDSearchConfig property
            // names are applied.
            var searchConfig = BVDJsonSerializer.ToObject<BVDSearchConfig>(parameter.CalculationConfig);
            var vals = GetMetricsData(
                searchConfig, _startDate, _endDate, _sessionContext, _connection);

            foreach (var val in vals)
            {
                // Keys are MonthYear values. Months that GetMetricsData does not return get no
                // entry at all, unlike the other two paths, which fill every month. A duplicate
                // MonthYear would make Add throw.
                res.Add(val.MonthYear, val.Value);
            }

            return res;
        }
    }
}
