/*
 * Reads, updates and deletes the parameter rows of a business value dashboard report, and deletes
 * its stored result rows over a range of whole months. A parameter row is found by the report's
 * RecId in ParentLink_RecID together with the parameter Name, so updates and deletes match on that
 * pair and not on the row's own RecId. Rows are mapped into items with ToBool and ToDecimal, which
 * turn null columns into false and 0. UpdateParameter and GetExistingParameterInstances record
 * exception messages in the supplied SaveResponseErrors, while the two delete methods let
 * exceptions reach their caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.BusinessValueDashboard
{
    public partial class BVDController
    {
        private const string ParameterTable = "Bradalin_BV_Parameter";
        private const string ResultTable = "Bradalin_BV_Result";

        /// <summary>
        /// These are the columns GetParameterItems selects besides the table key, and its mapping
        /// reads each of them back by name.
        /// </summary>
        private static readonly string[] ParameterFields =
        {
            "RecId", "Name", "Description", "SortOrder", "ShowInResult", "ShowInBaselineInput", "ShowInChart", "DisplayFormat", "DisplayFormat_Valid",
            "IsCalculated", "CalcType", "CalcType_Valid", "CalcConfig", "ColorizerConfig", "SmallCompany", "MidsizeCompany", "LargeCompany", "Baseline", "Value"
        };

        /// <summary>
        /// Returns every parameter row of the report ordered by SortOrder, and an empty list when
        /// the report has none.
        /// </summary>
        private static List<BVDParameterItemWithSampleValues> GetParameterItems(string reportId, ISessionContext sessionContext, IConnection connection)
        {
            var items = new List<BVDParameterItemWithSampleValues>();
            var query = new ObjectQuery(sessionContext) { Connection = connection };
            ObjectTable table = query.AddTable(MakeTableRef(ParameterTable));
            query.AddFields(table.TableKey, ParameterFields);
            query.AddWhere(r => r.of[table, "ParentLink_RecID"] == reportId);
            query.AddOrderBy(r => r.of[table, "SortOrder"]);

            foreach (Record r in query)
            {
                // A null SortOrder becomes 0; any other value goes through Convert.ToByte, which
                // throws OverflowException for a stored value outside 0 to 255.
                items.Add(new BVDParameterItemWithSampleValues
                {
                    ReportId = reportId,
                    ParameterRecId = r.of[table, "RecId"].GetString(),
                    ParameterName = r.of[table, "Name"].GetString(),
                    ParameterDesc = r.of[table, "Description"].GetString(),
                    SortOrder = r.of[table, "SortOrder"].IsNull() ? (byte)0 : Convert.ToByte(r.of[table, "SortOrder"].GetValue()),
                    ShowInResult = ToBool(r.of[table, "ShowInResult"]),
                    ShowInBaselineInput = ToBool(r.of[table, "ShowInBaselineInput"]),
                    ShowInChart = ToBool(r.of[table, "ShowInChart"]),
                    DisplayFormat = r.of[table, "DisplayFormat"].GetString(),
                    DisplayFormatRecId = r.of[table, "DisplayFormat_Valid"].GetString(),
                    IsCalculated = ToBool(r.of[table, "IsCalculated"]),
                    CalculationType = r.of[table, "CalcType"].GetString(),
                    CalculationTypeRecId = r.of[table, "CalcType_Valid"].GetString(),
                    CalculationConfig = r.of[table, "CalcConfig"].GetString(),
                    ColorizerConfig = r.of[table, "ColorizerConfig"].GetString(),
                    ValueForSmallCo = ToDecimal(r.of[table, "SmallCompany"]),
                    ValueForMediumCo = ToDecimal(r.of[table, "MidsizeCompany"]),
                    ValueForLargeCo = ToDecimal(r.of[table, "LargeCompany"]),
                    BaselineValue = ToDecimal(r.of[table, "Baseline"]),
                    Value = ToDecimal(r.of[table, "Value"])
                });
            }

            return items;
        }

        /// <summary>
        /// Reduces the report's parameters to items that carry only the report id and name. On any
        /// exception the message goes into errors and an empty list is returned, so the list alone
        /// does not tell a failure from a report without parameters.
        /// </summary>
        private static List<BVDParameterInstanceItem> GetExistingParameterInstances(string reportId, ISessionContext sessionContext, IConnection connection, SaveResponseErrors errors)
        {
            try
            {
                return GetParameterItems(reportId, sessionContext, connection)
                    .Select(p => new BVDParameterInstanceItem { ReportId = reportId, ParameterName = p.ParameterName })
                    .ToList();
            }
            catch (Exception e)
            {
                errors.AddError(e.Message);
                return new List<BVDParameterInstanceItem>();
            }
        }

        /// <summary>
        /// Removes every row of the report that has this parameter name; exceptions are not caught
        /// here.
        /// </summary>
        private static void DeleteParameter(string reportId, BVDParameterItemWithSampleValues parameterItem, ISessionContext sessionContext, IConnection connection)
        {
            var delete = new ObjectDelete(sessionContext) { Connection = connection };
            ObjectTable table = delete.AddTable(MakeTableRef(ParameterTable));
            string name = parameterItem.ParameterName;
            delete.AddWhere(r => r.of[table, "ParentLink_RecID"] == reportId && r.of[table, "Name"] == name);
            delete.Execute();
        }

        /// <summary>
        /// Overwrites the editable columns of the parameter found by report and name, leaving the
        /// name itself unchanged, and records any exception in errors instead of throwing.
        /// </summary>
        private static void UpdateParameter(string reportId, BVDParameterItemWithSampleValues parameterItem, ISessionContext sessionContext, IConnection connection,
            SaveResponseErrors errors, List<BVDDisplayFormatItem> displayFormatItems, List<BVDCalculationTypeItem> calculationTypeItems)
        {
            try
            {
                var update = new ObjectUpdate(sessionContext) { Connection = connection };
                ObjectTable table = update.AddTable(MakeTableRef(ParameterTable));
                // Audit columns get the current login and the UTC time on each update.
                update.SetValue("LastModBy", sessionContext.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.SetValue("Description", parameterItem.ParameterDesc);
                update.SetValue("SortOrder", parameterItem.SortOrder);
                // Flags are stored as 1 or 0, which ToBool reads back through Convert.ToBoolean.
                update.SetValue("ShowInResult", parameterItem.ShowInResult ? 1 : 0);
                update.SetValue("ShowInBaselineInput", parameterItem.ShowInBaselineInput ? 1 : 0);
                update.SetValue("ShowInChart", parameterItem.ShowInChart ? 1 : 0);

                // The display name is written only when the RecId is found in displayFormatItems.
                // Otherwise the old DisplayFormat text stays, while DisplayFormat_Valid below
                // still takes the new RecId.
                var displayFormat = displayFormatItems.FirstOrDefault(item => item.RecId == parameterItem.DisplayFormatRecId);
                if (displayFormat != null)
                {
                    update.SetValue("DisplayFormat", displayFormat.DefaultName);
                }
                update.SetValue("DisplayFormat_Valid", parameterItem.DisplayFormatRecId);
                update.SetValue("IsCalculated", parameterItem.IsCalculated ? 1 : 0);

                // Same rule as the display format: an unknown RecId leaves the old CalcType text
                // but still overwrites CalcType_Valid.
                var calculationType = calculationTypeItems.FirstOrDefault(item => item.RecId == parameterItem.CalculationTypeRecId);
                if (calculationType != null)
                {
                    update.SetValue("CalcType", calculationType.DefaultName);
                }
                update.SetValue("CalcType_Valid", parameterItem.CalculationTypeRecId);
                update.SetValue("CalcConfig", parameterItem.CalculationConfig);
                update.SetValue("ColorizerConfig", parameterItem.ColorizerConfig);
                update.SetValue("SmallCompany", parameterItem.ValueForSmallCo);
                update.SetValue("MidsizeCompany", parameterItem.ValueForMediumCo);
                update.SetValue("LargeCompany", parameterItem.ValueForLargeCo);
                update.SetValue("Baseline", parameterItem.BaselineValue);
                update.SetValue("Value", parameterItem.Value);

                string name = parameterItem.ParameterName;
                // Matches on the same report and name pair that DeleteParameter uses.
                update.AddWhere(r => r.of[table, "ParentLink_RecID"] == reportId && r.of[table, "Name"] == name);
                update.Execute();
            }
            catch (Exception e)
            {
                errors.AddError(e.Message);
            }
        }

        /// <summary>
        /// Deletes the report's result rows whose ResultDate falls in any month from startDate's
        /// month through endDate's month, both whole.
        /// </summary>
        private static void DeleteData(string reportId, DateTime startDate, DateTime endDate, ISessionContext sessionContext, IConnection connection)
        {
            // The lower bound is inclusive and snaps to day 1, so a start on day 17 of a month
            // still covers that whole month.
            var from = new DateTime(startDate.Year, startDate.Month, 1);
            // the whole range (to DateTime.MaxValue, as a recalculation of every stored month asks) has no month after it
            var to = endDate.Year == DateTime.MaxValue.Year && endDate.Month == 12 ? DateTime.MaxValue : new DateTime(endDate.Year, endDate.Month, 1).AddMonths(1);
            var delete = new ObjectDelete(sessionContext) { Connection = connection };
            ObjectTable table = delete.AddTable(MakeTableRef(ResultTable));
            // From is inclusive and to is exclusive. An endDate in month 5 gives a bound on day 1
            // of month 6, so all of month 5 is deleted and month 6 is kept.
            delete.AddWhere(r => r.of[table, "ReportLink_RecID"] == reportId
                && r.of[table, "ResultDate"] >= (DataValue)from
                && r.of[table, "ResultDate"] < (DataValue)to);
            delete.Execute();
        }

        /// <summary>
        /// A null column reads as false; otherwise Convert.ToBoolean maps a stored 1 to true and 0
        /// to false.
        /// </summary>
        private static bool ToBool(ObjectDataValue value)
        {
            return !value.IsNull() && Convert.ToBoolean(value.GetValue());
        }

        /// <summary>
        /// A null column reads as 0, so after loading a missing value looks the same as a stored
        /// zero.
        /// </summary>
        private static decimal ToDecimal(ObjectDataValue value)
        {
            return value.IsNull() ? 0m : Convert.ToDecimal(value.GetValue());
        }
    }
}
