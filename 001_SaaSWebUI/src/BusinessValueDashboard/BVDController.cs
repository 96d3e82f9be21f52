/*
 * Reads and writes business value dashboard reports, their parameter rows and their monthly result
 * rows through the DataLayer object query and insert API. SaveConfiguration saves the report and
 * then inserts or updates each parameter, matching existing ones by report id and parameter name.
 * Calculation runs through BVDValueResolver in one of two ways: CalculateAndGetData returns the
 * data without storing it, while CalculateAndSaveDataAsync first saves the configuration and then
 * starts a background task that calculates and writes results with SaveResult. Most public methods
 * open their own Connection in a using block instead of sharing one. The display format and
 * calculation type lookups are loaded so that record ids can be turned into default names when
 * parameter rows are written.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.SessionState;
using BuildVersion;
using DataLayer;
using HEAT.ServiceCatalog.Internal;
using MetaDataDefinition;

#endregion

namespace SaaS.WebUI.BusinessValueDashboard
{
    public partial class BVDController
    {
        #region Report

        /// <summary>
        /// Loads every report row's RecId, Name and Settings, sorted by Name, and returns an empty
        /// list when the table has no rows. The query is only enumerated after its Connection is
        /// set inside the using block, so rows are read while the connection is open.
        /// </summary>
        public static List<BVDReportTypeItem> GetReports(ISessionContext context)
        {
            // MakeTableRef turns this name into the reference form, the same name with "#"
            // appended.
            const string sTable = "Bradalin_BV_Report";

            var bvdReportTypeItems = new List<BVDReportTypeItem>();

            DataLayer.ObjectQuery query = new ObjectQuery(context);
            var baseTable = query.AddTable(MakeTableRef(sTable));
            query.AddFields(baseTable.TableKey, "RecId", "Name", "Settings");

            query.AddOrderBy(r => r.of[baseTable, "Name"]);
            // Read all rows
            using (DataLayer.Connection c = new DataLayer.Connection(context))
            {
                query.Connection = c;
                foreach (var r in query)
                {
                    bvdReportTypeItems.Add(new BVDReportTypeItem()
                    {
                        Name = (string)r.of[baseTable, "Name"],
                        RecId = (string)r.of[baseTable, "RecId"],
                        Settings = (string)r.of[baseTable, "Settings"],
                    });
                }
            }
            return bvdReportTypeItems;
        }

        #endregion Report

        #region Parameter Configuration

        /// <summary>
        /// The connection is created only for the GetParameterItems call and is disposed as soon as
        /// its list is returned.
        /// </summary>
        public static List<BVDParameterItemWithSampleValues> GetConfiguration(string reportId, ISessionContext sessionContext)
        {
            using (DataLayer.Connection c = new DataLayer.Connection(sessionContext))
            {
                return GetParameterItems(reportId, sessionContext, c);
            }
        }

        /// <summary>
        /// When configItems is null, nothing is written and reportId comes back unchanged.
        /// Otherwise the existing parameter instances are read first, and an empty reportId gives
        /// an empty list so that every item is inserted. The report is then saved, and each item is
        /// saved on the same connection. The method returns whatever id SaveReport produced.
        /// </summary>
        public static string SaveConfiguration(
            string reportId,
            string reportName,
            string reportSettings,
            List<BVDParameterItemWithSampleValues> configItems,
            ISessionContext sessionContext)
        {
            if (configItems != null)
            {
                using (DataLayer.Connection c = new DataLayer.Connection(sessionContext))
                {
                    var errors = new SaveResponseErrors();

                    List<BVDParameterInstanceItem> existingParameterItems = null;

                    // existing report
                    if (!string.IsNullOrEmpty(reportId))
                    {
                        existingParameterItems = GetExistingParameterInstances(reportId, sessionContext, c, new SaveResponseErrors());
                    }
                    else
                    {
                        existingParameterItems = new List<BVDParameterInstanceItem>();
                    }

                    // reportId takes the value SaveReport returns. That value becomes the parent
                    // link for every parameter saved below and is also the method's return value.
                    reportId = SaveReport(reportId, reportName, reportSettings, sessionContext, c, errors);

                    // Both lookups are loaded once per save and shared by every SaveParameter
                    // call. Each lookup opens its own connection.
                    var displayFormatItems = GetDisplayFormats(sessionContext);
                    var calculationTypeItems = GetCalculationTypes(sessionContext);

                    // Items are saved in list order. An exception from a save ends the loop, so
                    // later items are not saved.
                    foreach (var item in configItems)
                    {
                        SaveParameter(reportId, item, existingParameterItems, sessionContext, c, errors, displayFormatItems, calculationTypeItems);
                    }
                }
            }
            return reportId;
        }

        /// <summary>
        /// Deletes each item on a single shared connection. It returns true in every case,
        /// including when configItems is null and nothing is done.
        /// </summary>
        public static bool DeleteParameters(
            string reportId,
            List<BVDParameterItemWithSampleValues> configItems,
            ISessionContext sessionContext)
        {
            if (configItems != null)
            {
                using (DataLayer.Connection c = new DataLayer.Connection(sessionContext))
                {
                    foreach (var item in configItems)
                    {
                        DeleteParameter(reportId, item, sessionContext, c);
                    }
                }
            }
            return true;
        }

        #endregion Parameter Configuration

        #region Calculate And Save Data

        /// <summary>
        /// Runs the resolver with isBaselineChange set to false and returns its data without
        /// storing anything. A null configItems gives an empty BVDReportData with Success set to
        /// true. The result is returned from inside the using block, so the connection is disposed
        /// only after CalculateData has finished.
        /// </summary>
        public static BVDReportData CalculateAndGetData(string reportId, DateTime startDate, DateTime endDate,
            List<BVDParameterItemWithSampleValues> configItems, ISessionContext sessionContext)
        {
            if (configItems != null)
            {
                using (DataLayer.Connection c = new DataLayer.Connection(sessionContext))
                {
                    var resolver = new BVDValueResolver(reportId, startDate, endDate, configItems, sessionContext, c, false);
                    var result = resolver.CalculateData();
                    return result;
                }
            }
            return new BVDReportData() { Success = true };
        }

        /// <summary>
        /// Saves the configuration on the calling thread, then starts Async_Call on a task and
        /// returns true at once without waiting for it. The caller therefore gets no result from
        /// the calculation itself.
        /// </summary>
        public static bool CalculateAndSaveDataAsync(string reportId, DateTime startDate, DateTime endDate,
            List<BVDParameterItemWithSampleValues> configItems, ISessionContext sessionContext, bool isBaselineChange)
        {
            if (configItems != null)
            {
                var reportTypeItems = GetReports(sessionContext);
                // reportId must name a stored report, because Name and Settings are read directly
                // from the matched item.
                string reportName = reportTypeItems.FirstOrDefault(item => (item.RecId == reportId)).Name;
                string reportSettings = reportTypeItems.FirstOrDefault(item => (item.RecId == reportId)).Settings;

                // Because the save runs before the task is started, the configuration is written
                // before the background calculation begins.
                SaveConfiguration(reportId, reportName, reportSettings, configItems, sessionContext);

                // The lambda captures configItems and sessionContext, and the task goes on using
                // them after this method has returned.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    Async_Call(reportId, startDate, endDate, configItems, sessionContext, isBaselineChange);
                });
            }
            return true;
        }

        /// <summary>
        /// Calculates on its own connection, passing isBaselineChange through to the resolver. It
        /// then hands the result to SaveResult, which opens a second connection for its delete and
        /// insert.
        /// </summary>
        public static void Async_Call(string reportId, DateTime startDate, DateTime endDate,
                List<BVDParameterItemWithSampleValues> configItems, ISessionContext sessionContext, bool isBaselineChange)
        {
            using (Connection c = new Connection(sessionContext))
            {
                var resolver = new BVDValueResolver(reportId, startDate, endDate, configItems, sessionContext, c, isBaselineChange);
                var result = resolver.CalculateData();
                SaveResult(reportId, startDate, endDate, result, configItems, sessionContext);
            }
        }

        #endregion Calculate And Save Data

        #region Helpers

        /// <summary>
        /// Every AddTable call in this class goes through this method, for example "X" becomes
        /// "X#".
        /// </summary>
        public static string MakeTableRef(string table)
        {
            return table + "#";
        }

        /// <summary>
        /// Name is read from the record's current values and DefaultName from original_of.
        /// InsertParameter stores DefaultName, not Name. No ordering is applied.
        /// </summary>
        public static List<BVDCalculationTypeItem> GetCalculationTypes(ISessionContext sessionContext)
        {
            using (DataLayer.Connection c = new DataLayer.Connection(sessionContext))
            {
                const string sTable = "Bradalin_BV_ParameterCalcType";

                DataLayer.ObjectQuery query = new ObjectQuery(sessionContext);

                // make table known in query language commands and get table object
                var baseTable = query.AddTable(MakeTableRef(sTable));
                query.AddFields(baseTable.TableKey, "RecId", "Name");
                query.Connection = c;
                var items = new List<BVDCalculationTypeItem>();
                foreach (var record in query)
                {
                    var item = new BVDCalculationTypeItem();
                    item.RecId = (string)record.of[baseTable.TableKey, "RecId"];
                    item.Name = (string)record.of[baseTable.TableKey, "Name"];
                    item.DefaultName = (string)record.original_of[baseTable.TableKey, "Name"];
                    items.Add(item);
                }

                return items;
            }
        }

        /// <summary>
        /// Returns [name, category] pairs for the supported expression functions whose category is
        /// in the filter list, sorted by category and then by name. Categories are matched with
        /// exact, case-sensitive equality, so each entry, including its trailing space, must match
        /// the category exactly as the function library spells it.
        /// </summary>
        public static List<String[]> GetAvailableFunctions(ISessionContext sessionContext)
        {
            // Display Filter
            var filterList = new List<string>()
            {
                "Date Functions",
                "System Functions",
                "Numeric and Currency Functions ",
                "Numeric Functions"
            };

            //
            // Display from Functions Library.
            //
            return ExpressionFunction.GetSupportedFunctions(ExpressionFunction.EvalContext.All, false)
                .Where(f => filterList.Contains(f.Category))
                .Select(f => new string[] { f.Name, f.Category })
                .OrderBy(sarr => sarr[1])
                .ThenBy(sarr => sarr[0])
                .ToList();
        }

        /// <summary>
        /// Builds one display format item per row, with DefaultName taken from the original Name as
        /// GetCalculationTypes does. The order is whatever the query returns.
        /// </summary>
        public static List<BVDDisplayFormatItem> GetDisplayFormats(ISessionContext sessionContext)
        {
            using (DataLayer.Connection c = new DataLayer.Connection(sessionContext))
            {
                const string sTable = "Bradalin_BV_ParameterDisplayFormat";

                DataLayer.ObjectQuery query = new ObjectQuery(sessionContext);

                // make table known in query language commands and get table object
                var baseTable = query.AddTable(MakeTableRef(sTable));
                query.AddFields(baseTable.TableKey, "RecId", "Name", "DisplayFormat", "SymbolAtEnd", "Symbol");
                query.Connection = c;

                var items = new List<BVDDisplayFormatItem>();
                foreach (var record in query)
                {
                    var item = new BVDDisplayFormatItem();
                    item.RecId = (string)record.of[baseTable.TableKey, "RecId"];
                    item.Name = (string)record.of[baseTable.TableKey, "Name"];
                    item.DisplayFormat = (string)record.of[baseTable.TableKey, "DisplayFormat"];
                    // When SymbolAtEnd is null, SuffixSymbol is not assigned and keeps the item's
                    // default value.
                    if (!record.of[baseTable.TableKey, "SymbolAtEnd"].IsNull())
                    {
                        item.SuffixSymbol = (bool)record.of[baseTable.TableKey, "SymbolAtEnd"];
                    }
                    item.Symbol = (string)record.of[baseTable.TableKey, "Symbol"];
                    item.DefaultName = (string)record.original_of[baseTable.TableKey, "Name"];
                    items.Add(item);
                }

                return items;
            }
        }

        #endregion Helpers

        #region Parameter

        /// <summary>
        /// Chooses between insert and update by looking for an existing instance with the same
        /// report id and parameter name, using case-sensitive string equality. For a new report the
        /// list is empty, so every parameter is inserted.
        /// </summary>
        private static bool SaveParameter(string reportId, BVDParameterItemWithSampleValues parameterItem, List<BVDParameterInstanceItem> existingParameterItems,
            ISessionContext sessionContext, IConnection connection, SaveResponseErrors errors, List<BVDDisplayFormatItem> displayFormatItems, List<BVDCalculationTypeItem> calculationTypeItems)
        {
            // new parameter
            if (existingParameterItems.FirstOrDefault(item => item.ReportId == reportId && item.ParameterName == parameterItem.ParameterName) == null)
            {
                InsertParameter(reportId, parameterItem, sessionContext, connection, errors, displayFormatItems, calculationTypeItems);
            }
            // existing parameter
            else
            {
                UpdateParameter(reportId, parameterItem, sessionContext, connection, errors, displayFormatItems, calculationTypeItems);
            }
            return true;
        }

        /// <summary>
        /// Builds one parameter row with a new id from ODB.NewGuid, audit fields, and a parent link
        /// to the report. Booleans are stored as 1 or 0. The display format and calculation type
        /// are each stored twice: once by default name and once by record id in the _Valid columns.
        /// The method returns the new RecId.
        /// </summary>
        private static string InsertParameter(string reportId, BVDParameterItemWithSampleValues parameterItem, ISessionContext sessionContext, IConnection connection, SaveResponseErrors errors,
            List<BVDDisplayFormatItem> displayFormatItems, List<BVDCalculationTypeItem> calculationTypeItems)
        {
            try
            {
                string recId = string.Empty;
                ObjectInsert insert = new ObjectInsert(sessionContext) { Connection = connection };
                insert.AddTable(MakeTableRef("Bradalin_BV_Parameter"));
                recId = DataLayer.ODB.NewGuid(sessionContext.ApplicationID());
                insert.SetValue("RecId", recId);
                insert.SetValue("CreatedBy", sessionContext.LoginID());
                // The created and last-modified timestamps are both taken in UTC.
                insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                insert.SetValue("CreatedBy", sessionContext.LoginID());
                insert.SetValue("LastModBy", sessionContext.LoginID());
                insert.SetValue("LastModDateTime", DateTime.UtcNow);
                insert.SetValue("ParentLink_RecID", reportId);
                insert.SetValue("ParentLink_Category", "Bradalin_BV_Report");

                insert.SetValue("Name", parameterItem.ParameterName);
                insert.SetValue("Description", parameterItem.ParameterDesc);
                insert.SetValue("SortOrder", parameterItem.SortOrder);
                insert.SetValue("ShowInResult", parameterItem.ShowInResult ? 1 : 0);
                insert.SetValue("ShowInBaselineInput", parameterItem.ShowInBaselineInput ? 1 : 0);
                insert.SetValue("ShowInChart", parameterItem.ShowInChart ? 1 : 0);

                // The default name is written only when a record id is given. The
                // DisplayFormat_Valid column is always set to the id exactly as passed.
                if (!string.IsNullOrEmpty(parameterItem.DisplayFormatRecId))
                {
                    // DisplayFormatRecId must be present in displayFormatItems, because
                    // DefaultName is read directly from the match.
                    insert.SetValue("DisplayFormat", displayFormatItems.FirstOrDefault(item => (item.RecId == parameterItem.DisplayFormatRecId)).DefaultName);
                }

                insert.SetValue("DisplayFormat_Valid", parameterItem.DisplayFormatRecId);
                insert.SetValue("IsCalculated", parameterItem.IsCalculated ? 1 : 0);

                if (!string.IsNullOrEmpty(parameterItem.CalculationTypeRecId))
                {
                    // In the same way, CalculationTypeRecId must be one of the loaded calculation
                    // types.
                    insert.SetValue("CalcType", calculationTypeItems.FirstOrDefault(item => (item.RecId == parameterItem.CalculationTypeRecId)).DefaultName);
                }

                insert.SetValue("CalcType_Valid", parameterItem.CalculationTypeRecId);
                insert.SetValue("CalcConfig", parameterItem.CalculationConfig);
                insert.SetValue("ColorizerConfig", parameterItem.ColorizerConfig);
                insert.SetValue("SmallCompany", parameterItem.ValueForSmallCo);
                insert.SetValue("MidsizeCompany", parameterItem.ValueForMediumCo);
                insert.SetValue("LargeCompany", parameterItem.ValueForLargeCo);
                insert.SetValue("Baseline", parameterItem.BaselineValue);
                insert.SetValue("Value", parameterItem.Value);

                insert.Execute();
                return recId;
            }
            catch (Exception e)
            {
                // The message is recorded in errors, and throw; rethrows the original exception
                // with its stack trace, so the caller still sees the failure.
                errors.AddError(e.Message);
                throw;
            }
        }

        #endregion Parameter

        #region Calculate And Save Data

        /// <summary>
        /// Lists every month from startDate's month through enDateTime's month, inclusive, each as
        /// day 1. For example, a range from November to February of the next year gives
        /// (1*12)+(2-11+1)=4 months: November, December, January and February. An end month before
        /// the start month gives a negative count, which makes Enumerable.Range throw. When
        /// isBaselineChange is true, the method returns null, not an empty list.
        /// </summary>
        private static List<BVDReportDataPeriodItem> GetDataPeriodList(DateTime startDate, DateTime enDateTime, bool isBaselineChange)
        {
            List<BVDReportDataPeriodItem> dataPeriodItems = null;
            if (!isBaselineChange)
            {
                dataPeriodItems = new List<BVDReportDataPeriodItem>();
                IEnumerable<DateTime> query =
                Enumerable.Range(0, ((enDateTime.Year - startDate.Year) * 12) + (enDateTime.Month - startDate.Month + 1))
                    .Select(m => new DateTime(startDate.Year, startDate.Month, 1).AddMonths(m));

                foreach (DateTime n in query)
                {
                    var dataPeriodItem = new BVDReportDataPeriodItem();
                    dataPeriodItem.Year = n.Year;
                    dataPeriodItem.Month = n.Month;
                    dataPeriodItems.Add(dataPeriodItem);
                }
            }

            return dataPeriodItems;
        }

        /// <summary>
        /// DeleteData for the report and period runs before InsertData writes the new rows. Both
        /// use this method's own connection.
        /// </summary>
        private static void SaveResult(string reportId, DateTime startDate, DateTime endDate, BVDReportData data,
            List<BVDParameterItemWithSampleValues> configItems, ISessionContext sessionContext)
        {
            using (IConnection c = new Connection(sessionContext))
            {
                DeleteData(reportId, startDate, endDate, sessionContext, c);
                InsertData(reportId, data, configItems, sessionContext, c);
            }
        }

        /// <summary>
        /// Writes one result row for each key of each parameter entry in data.ParameterValues,
        /// except the ParameterName key, which is skipped regardless of case. Each row links to
        /// both the parameter and the report.
        /// </summary>
        private static void InsertData(string reportId, BVDReportData data, List<BVDParameterItemWithSampleValues> configItems, ISessionContext sessionContext, IConnection connection)
        {
            var reportTypeItems = GetReports(sessionContext);
            // The report name is looked up once for all rows. Because Select comes before
            // FirstOrDefault, an unknown reportId gives a null name instead of an exception.
            string reportName = reportTypeItems.Where(report => (report.RecId == reportId)).Select(report => (report.Name)).FirstOrDefault();

            foreach (var paramItem in data.ParameterValues)
            {
                foreach (var bvdReportDataItem in paramItem)
                {
                    if (!bvdReportDataItem.Key.ToLower().Equals("parametername"))
                    {
                        ObjectInsert insert = new ObjectInsert(sessionContext) { Connection = connection };
                        insert.AddTable(MakeTableRef("Bradalin_BV_Result"));
                        string recId = DataLayer.ODB.NewGuid(sessionContext.ApplicationID());
                        insert.SetValue("RecId", recId);
                        insert.SetValue("CreatedBy", sessionContext.LoginID());
                        insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                        insert.SetValue("CreatedBy", sessionContext.LoginID());
                        insert.SetValue("LastModBy", sessionContext.LoginID());
                        insert.SetValue("LastModDateTime", DateTime.UtcNow);

                        // Every key other than ParameterName must equal the MonthYear of one of
                        // the DataPeriodItems. The matching period gives the result date, which is
                        // always the first of its month.
                        BVDReportDataPeriodItem dateItem = data.DataPeriodItems.FirstOrDefault(item => item.MonthYear == bvdReportDataItem.Key);
                        DateTime resultDate = new DateTime(dateItem.Year, dateItem.Month, 1);
                        insert.SetValue("ResultDate", resultDate);

                        // Although the skip above ignores case, this read uses the exact key
                        // "ParameterName".
                        string paramName = paramItem["ParameterName"].ToString();
                        insert.SetValue("ParamName", paramName);

                        insert.SetValue("ParamValue", bvdReportDataItem.Value);

                        // The parameter's RecId comes from the passed configItems, matched by
                        // name, and not from the database.
                        string paramRecId = configItems.FirstOrDefault(item => item.ParameterName == paramName).ParameterRecId;

                        insert.SetValue("ParameterLink_RecID", paramRecId);
                        insert.SetValue("ParameterLink_Category", "Bradalin_BV_Parameter");
                        insert.SetValue("ReportLink_RecID", reportId);
                        insert.SetValue("ReportLink_Category", "Bradalin_BV_Report");
                        insert.SetValue("ReportName", reportName);
                        insert.Execute();
                    }
                }
            }
        }

        #endregion Calculate And Save Data
    }
}
