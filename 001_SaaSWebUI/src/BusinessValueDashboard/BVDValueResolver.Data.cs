/*
 * Builds the monthly series behind a report's values. GetDateRangeToRecalc reads the span of
 * result dates stored for the current report, using the partial class's _reportId, _sessionContext
 * and _connection. GetMetricsData runs a configured object query over a date range and buckets its
 * records by calendar month, optionally per group. It emits one item per month from the start
 * month through the end date, and months without records are included. Aggregate reduces each
 * month's list of values to a single number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.MetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.BusinessValueDashboard
{
    public partial class BVDValueResolver
    {
        /// <summary>
        /// If no results are stored, or all their dates are null, the range stays DateTime.MinValue
        /// to DateTime.MaxValue.
        /// </summary>
        private void GetDateRangeToRecalc(out DateTime startDate, out DateTime endDate)
        {
            startDate = DateTime.MinValue;
            endDate = DateTime.MaxValue;

            var query = new ObjectQuery(_sessionContext) { Connection = _connection };
            ObjectTable table = query.AddTable(BVDController.MakeTableRef("Bradalin_BV_Result"));
            ObjectField resultDate = query.AddField(table.TableKey, "ResultDate");
            // The where expression captures this local rather than the instance field.
            string reportId = _reportId;
            query.AddWhere(r => r.of[table, "ReportLink_RecID"] == reportId);

            var dates = new List<DateTime>();
            foreach (Record r in query)
            {
                if (!r.of[resultDate].IsNull())
                {
                    dates.Add((DateTime)r.of[resultDate].GetValue());
                }
            }

            if (dates.Count > 0)
            {
                startDate = dates.Min();
                DateTime last = dates.Max();
                // The start keeps the earliest result's exact value. The end moves to the last day
                // of the latest result's month: the first of that month, plus one month, minus one
                // day, at midnight.
                endDate = new DateTime(last.Year, last.Month, 1).AddMonths(1).AddDays(-1);
            }
        }

        private static List<BVDReportDataItem> GetMetricsData(BVDSearchConfig searchConfig, DateTime startDate, DateTime endDate,
            ISessionContext sessionContext, IConnection connection)
        {
            var result = new List<BVDReportDataItem>();
            // Without a config, an object or a date field there is no month to report, and an
            // empty list is returned.
            if (searchConfig == null || string.IsNullOrEmpty(searchConfig.Object) || string.IsNullOrEmpty(searchConfig.DateRangeField))
            {
                return result;
            }

            var query = new ObjectQuery(sessionContext) { Connection = connection };
            ObjectTable table = query.AddTable(BVDController.MakeTableRef(searchConfig.Object));
            ObjectField dateField = query.AddField(table.TableKey, searchConfig.DateRangeField);
            // Without AggregateField each record contributes 0 when ungrouped and 1 when grouped.
            ObjectField valueField = string.IsNullOrEmpty(searchConfig.AggregateField) ? null : query.AddField(table.TableKey, searchConfig.AggregateField);
            ObjectField groupField = string.IsNullOrEmpty(searchConfig.GroupBy) ? null : query.AddField(table.TableKey, searchConfig.GroupBy);
            string dateFieldName = searchConfig.DateRangeField;
            // Both bounds are inclusive.
            query.AddWhere(r => r.of[table, dateFieldName] >= startDate && r.of[table, dateFieldName] <= endDate);
            if (!string.IsNullOrEmpty(searchConfig.SearchId))
            {
                var search = Meta.Readonly.Get<ISearchMetaData>(searchConfig.SearchId, sessionContext, connection);
                // The conditions of the saved search are added to the date filter to narrow the
                // records further.
                ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, table, search.SearchConditions, search.ObjectId, null);
            }

            // with GroupBy, each group of a month (its records' summed AggregateField, else their number) is one value
            var values = new Dictionary<DateTime, List<decimal>>();
            // Group names compare case-insensitively, so "Open" and "open" add into one total.
            var groups = new Dictionary<DateTime, Dictionary<string, decimal>>();
            foreach (Record r in query)
            {
                if (r.of[dateField].IsNull())
                {
                    continue;
                }

                DateTime date = (DateTime)r.of[dateField].GetValue();
                var month = new DateTime(date.Year, date.Month, 1);
                List<decimal> monthValues;
                // A month's entries in values and groups are created together, so groups[month]
                // always exists for the grouped branch below.
                if (!values.TryGetValue(month, out monthValues))
                {
                    monthValues = new List<decimal>();
                    values.Add(month, monthValues);
                    groups.Add(month, new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase));
                }

                // A null aggregate field value counts as 0.
                decimal value = valueField == null || r.of[valueField].IsNull() ? 0m : Convert.ToDecimal(r.of[valueField].GetValue());
                if (groupField == null)
                {
                    monthValues.Add(value);
                    continue;
                }

                // Records with a null group value collect under the empty-string group.
                string group = r.of[groupField].IsNull() ? string.Empty : Convert.ToString(r.of[groupField].GetValue());
                decimal total;
                groups[month].TryGetValue(group, out total);
                // Example: two records of group X whose AggregateField values are 5 and 7 give X a
                // total of 12.
                groups[month][group] = total + (valueField == null ? 1m : value);
            }

            if (groupField != null)
            {
                // In grouped mode each month's list becomes its group totals. For example, totals
                // X=12 and Y=3 give 12 under "max" and 2 under the default count.
                values = groups.ToDictionary(g => g.Key, g => g.Value.Values.ToList());
            }

            // The walk starts at the first of startDate's month and adds one item per month until
            // the month passes endDate. A month with no records aggregates an empty list, which
            // gives 0.
            var firstMonth = new DateTime(startDate.Year, startDate.Month, 1);
            for (DateTime month = firstMonth; month <= endDate; month = month.AddMonths(1))
            {
                List<decimal> monthValues;
                values.TryGetValue(month, out monthValues);
                result.Add(new BVDReportDataItem
                {
                    Year = month.Year,
                    Month = month.Month,
                    Value = Aggregate(searchConfig.AggregateBy, monthValues ?? new List<decimal>())
                });
            }

            return result;
        }

        /// <summary>
        /// The name matches case-insensitively. A null or unknown name returns the number of
        /// values. An empty list gives 0 for every kind, including "sum", since the sum of nothing
        /// is 0.
        /// </summary>
        private static decimal Aggregate(string aggregateBy, List<decimal> values)
        {
            switch ((aggregateBy ?? string.Empty).ToLowerInvariant())
            {
                case "sum":
                    return values.Sum();
                case "avg":
                case "average":
                    return values.Count == 0 ? 0m : values.Average();
                case "min":
                    return values.Count == 0 ? 0m : values.Min();
                case "max":
                    return values.Count == 0 ? 0m : values.Max();
                default:
                    return values.Count;
            }
        }
    }
}
