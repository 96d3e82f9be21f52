using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Xml.Linq;
using DataLayer;
using DataLayer.Expressions;

namespace SaaS.WebUI.MetaObject
{
    public partial class XmlQuery
    {
        // <GroupByDateTime><Unit Value="year|quarter|month|week|day"/><Field Name="alias or field"/></GroupByDateTime>:
        // the field (an alias of Fields becomes the bucket itself) is grouped by the start of its unit in the user's time zone,
        // as the chart's CustomFormat buckets it (any other unit is a day)
        private void AddGroupByforDateTimeField(XElement e)
        {
            string unit = (string)e.Element("Unit")?.Attribute("Value"), name = (string)e.Element("Field")?.Attribute("Name");
            if (unit == null || name == null)
            {
                this.Errors.Add("Incorrect chart format: group by date has no unit and name");
                return;
            }
            QueryField aliased;
            bool isAlias = this.FieldAliasMap.TryGetValue(name, out aliased);
            string fieldRef = isAlias ? null : SearchConditionParser.ParseFieldName(name, this.m_relPathMap);
            Expression<Func<Record, DataValue>> field = isAlias ? (Expression<Func<Record, DataValue>>)(r => r.of[aliased]) : (r => r.of[this.m_masterTable, fieldRef]);
            ParameterExpression rec = field.Parameters[0];
            TimeZoneInfo timezone = this._sessionContext.Timezone();
            int offset = timezone == null ? 0 : (int)timezone.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
            Expression date = ExpressionUtils.BuildFunctionCallBody(rec, "DateAdd", new Expression[] { Expression.Constant(DatePart.Minute), Expression.Constant(offset), field.Body });
            Func<DatePart, Expression> part = p => Expression.Convert(ExpressionUtils.BuildFunctionCallBody(rec, "DatePart", new Expression[] { Expression.Constant(p), date }), typeof(int));
            Func<DatePart, Expression, Expression, Expression> add = (p, n, d) => ExpressionUtils.BuildFunctionCallBody(rec, "DateAdd", new Expression[] { Expression.Constant(p), n, d });
            // the start of the year, then as many units of the year as the date is into it
            Expression year = add(DatePart.Year, Expression.Subtract(part(DatePart.Year), Expression.Constant(1900)), Expression.Constant(new DateTime(1900, 1, 1)));
            Expression day = add(DatePart.Day, Expression.Subtract(part(DatePart.DayOfYear), Expression.Constant(1)), year);
            Expression bucket;
            switch (unit)
            {
                case "year": bucket = year; break;
                case "quarter": bucket = add(DatePart.Quarter, Expression.Subtract(part(DatePart.Quarter), Expression.Constant(1)), year); break;
                case "month": bucket = add(DatePart.Month, Expression.Subtract(part(DatePart.Month), Expression.Constant(1)), year); break;
                // weeks start on Monday: WEEKDAY is 1 on Sunday
                case "week": bucket = add(DatePart.Day, Expression.Negate(Expression.Modulo(Expression.Add(part(DatePart.WeekDay), Expression.Constant(5)), Expression.Constant(7))), day); break;
                default: bucket = day; break;
            }
            var grouped = Expression.Lambda<Func<Record, DataValue>>(bucket, rec);
            if (isAlias)
            {
                // the aliased field is selected as its bucket
                foreach (ObjectTable table in this._query.Tables)
                    foreach (var kvp in table.Fields)
                        if (kvp.Value == aliased) { table.Fields.Remove(kvp.Key); break; }
                this.FieldAliasMap[name] = this._query.AddExpressionField(grouped, null, null);
            }
            this._query.AddGroupBy(grouped);
        }

        // <BetweenDateTime><Field Name="field"/><Start Value="date"/><End Value="date"/></BetweenDateTime> in Where: the field lies
        // between the two dates (both included), given in the user's time zone, or as value expressions as a Rule's value is
        private void AddBetweenDateTimeField(XElement e)
        {
            string name = (string)e.Element("Field")?.Attribute("Name");
            DateTime? start = ParseDateTimeValue((string)e.Element("Start")?.Attribute("Value")), end = ParseDateTimeValue((string)e.Element("End")?.Attribute("Value"));
            if (name == null || start == null || end == null)
            {
                this.Errors.Add("Invalid BetweenDateTime: a field name and a start and end date are required");
                return;
            }
            string fieldRef = SearchConditionParser.ParseFieldName(name, this.m_relPathMap);
            DateTime from = start.Value, to = end.Value;
            this._query.AddWhere(r => r.of[this.m_masterTable, fieldRef].Between(from, to));
        }

        private DateTime? ParseDateTimeValue(string value)
        {
            if (value != null && SearchConditionParser.IsValueExpression(value))
                value = SearchConditionParser.ParseFieldValueFunction(value, this._sessionContext);
            DateTime result;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result))
                return null;
            TimeZoneInfo timezone = this._sessionContext.Timezone();
            return timezone == null || result.Kind == DateTimeKind.Utc ? result : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(result, DateTimeKind.Unspecified), timezone);
        }
    }
}
