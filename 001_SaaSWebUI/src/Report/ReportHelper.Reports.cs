/*
 * Stores report definitions as rows of Frs_def_reports and reads them back as ReportItem, while
 * SSRS work goes through the inherited helper. Reads and writes open their own connection each
 * time. GetReport throws when an id is unknown, so callers built on it (defaults, command lists,
 * delete) do too. Saving inserts or updates depending on whether the item has an Id. Deleting
 * removes the SSRS subscription before the row. Schedule columns are written only by
 * UpdateSubscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using SaaS.WebUI.Dashboard;
using DataLayer;
using SaaS.WebUI.Context;
using SaaS.WebUI.Exceptions;
using static DataLayer.QuerySyntax;
using ServiceManager.SSRS.RptProvisioning.ReportServices;
using HeatReportHelper = HEAT.ServiceHelpers.Report.ReportHelper;

namespace SaaS.WebUI.Report
{
    public partial class ReportHelper : HeatReportHelper
    {
        private const string ReportsTable = "Frs_def_reports";

        /// <summary>
        /// Every column that ToReportItem reads must be listed here. SubscriptionId is exposed as
        /// ReportItem.ScheduleId.
        /// </summary>
        private static readonly string[] ReportFields =
        {
            "Id", "Name", "DisplayName", "Description", "GroupName", "ParameterValues", "PublishedTo", "SubscriptionId", "Schedule", "Timezone", "DST"
        };

        /// <summary>
        /// Returns on the first matching row. When the loop finds none, it falls through to throw
        /// UserInterfaceException.
        /// </summary>
        public static ReportItem GetReport(string id, ISessionContext sessionContext)
        {
            using (IConnection connection = new Connection(sessionContext))
            {
                var query = new Query(null);
                query.Connection = connection;
                query.AddTable(new Table(ReportsTable, "Report"));
                query.AddFields(ReportFields);
                query.AddWhere(r => r.tf["Id"] == id);
                foreach (var record in query)
                {
                    return ToReportItem(record);
                }
            }

            throw new UserInterfaceException(S._E("Report is not found"));
        }

        /// <summary>
        /// Sorted case-insensitively by DisplayName, falling back to Name. UpdateSubscriptionInfo
        /// is called only when at least one item has a non-empty ScheduleId.
        /// </summary>
        public static ReportList GetReportList(ISessionContext sessionContext)
        {
            var list = new ReportList();
            using (IConnection connection = new Connection(sessionContext))
            {
                var query = new Query(null);
                query.Connection = connection;
                query.AddTable(new Table(ReportsTable, "Report"));
                query.AddFields(ReportFields);
                list.ReportListItem.AddRange(query.Select(ToReportItem).OrderBy(r => r.DisplayName ?? r.Name, StringComparer.OrdinalIgnoreCase));
            }

            return list.ReportListItem.Any(r => !string.IsNullOrEmpty(r.ScheduleId)) ? UpdateSubscriptionInfo(list, sessionContext) : list;
        }

        /// <summary>
        /// Forwards to the inherited overload, passing true as its last argument.
        /// </summary>
        public static bool CanShowParameterScreen(Microsoft.Reporting.WebForms.ReportParameterInfoCollection paramInfo, RptParamValues parameters, out bool hasInternalParam, out bool canRunReport)
        {
            return CanShowParameterScreen(paramInfo, parameters, out hasInternalParam, out canRunReport, true);
        }

        /// <summary>
        /// Builds summaries from the full stored list, with DisplayName falling back to Name.
        /// </summary>
        public static List<QAReport> GetReports(ReportType reportType, ISessionContext sessionContext)
        {
            return GetReportList(sessionContext).ReportListItem
                .Select(r => new QAReport { Id = r.Id, Name = r.Name, DisplayName = r.DisplayName ?? r.Name, Description = r.Description })
                .ToList();
        }

        /// <summary>
        /// Takes each SSRS parameter's name and type name. No values are filled in.
        /// </summary>
        public static List<RptParameterValue> GetQAParameters(string name, ISessionContext sessionContext)
        {
            return GetReportParametersFromSSRS(name, sessionContext)
                .Select(p => new RptParameterValue { Parameter = p.Name, ParameterType = p.Type.ToString() })
                .ToList();
        }

        /// <summary>
        /// Returns an empty string when the report has no stored parameter values. Otherwise the
        /// stored values are converted for the client.
        /// </summary>
        public static string GetlocalizedDefaultParamvalues(string id, ISessionContext sessionContext)
        {
            var report = GetReport(id, sessionContext);
            return string.IsNullOrEmpty(report.ParameterValues) ? string.Empty : RptParamValues.ConvertParamToClient(report.ParameterValues, sessionContext);
        }

        /// <summary>
        /// Splits on commas and semicolons, trims, and drops empty pieces. For example, "a, b;;c"
        /// gives a, b and c. One unknown id makes GetReport throw and fails the whole call.
        /// </summary>
        public static CommandList GetReportsForDB(string reportList, ISessionContext sessionContext)
        {
            var commands = new CommandList();
            if (string.IsNullOrEmpty(reportList))
            {
                return commands;
            }

            foreach (var id in reportList.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(i => i.Trim()))
            {
                var report = GetReport(id, sessionContext);
                commands.AddCommand(report.DisplayName ?? report.Name, report.Description, null, report.Id);
            }

            return commands;
        }

        /// <summary>
        /// When parameters are given, their JSON replaces the stored values; null keeps
        /// report.ParameterValues. An empty Id inserts a row with a new id and returns it.
        /// Otherwise the row with that Id is updated and its Id returned.
        /// </summary>
        public static string SaveReport(ReportItem report, RptParamValues parameters, ISessionContext sessionContext)
        {
            var parameterValues = parameters == null ? report.ParameterValues : JsonConvert.SerializeObject(parameters);
            using (var connection = new Connection(sessionContext))
            {
                if (string.IsNullOrEmpty(report.Id))
                {
                    var id = ODB.NewGuid(sessionContext.ApplicationID());
                    var insert = new Insert(ReportsTable);
                    insert.Connection = connection;
                    insert.SetValue("Id", id);
                    SetReportValues(insert, report, parameterValues);
                    insert.Execute();
                    return id;
                }

                var reportId = report.Id;
                var update = new Update(ReportsTable);
                update.Connection = connection;
                SetReportValues(update, report, parameterValues);
                update.AddWhere(r => r.tf["Id"] == reportId);
                update.Execute();
                return reportId;
            }
        }

        /// <summary>
        /// Deletes the template from SSRS by name and returns true. Errors propagate.
        /// </summary>
        public static bool DeleteReportTemplate(string reportId, string reportName, ISessionContext sessionContext)
        {
            DeleteReportFromSSRS(sessionContext, reportName);
            return true;
        }

        /// <summary>
        /// Loading first makes an unknown id throw before anything is deleted. The subscription id
        /// is trimmed before the SSRS call.
        /// </summary>
        public static void DeleteReport(string id, ISessionContext sessionContext)
        {
            var report = GetReport(id, sessionContext);
            if (!string.IsNullOrEmpty(report.ScheduleId))
            {
                DeleteSubscriptionFromSSRS(report.ScheduleId.Trim(), sessionContext);
            }

            using (var connection = new Connection(sessionContext))
            {
                var delete = new Delete(ReportsTable);
                delete.Connection = connection;
                delete.AddWhere(r => r.tf["Id"] == id);
                delete.Execute();
            }
        }

        /// <summary>
        /// Column list shared by insert and update. Id and the subscription columns are never
        /// touched here.
        /// </summary>
        private static void SetReportValues(InsertUpdate command, ReportItem report, string parameterValues)
        {
            command.SetValue("Name", report.Name);
            command.SetValue("DisplayName", report.DisplayName);
            command.SetValue("Description", report.Description);
            command.SetValue("GroupName", report.GroupName);
            command.SetValue("PublishedTo", report.PublishedTo);
            command.SetValue("ParameterValues", parameterValues);
        }

        /// <summary>
        /// DST records whether startDateTime falls in daylight saving time in the given zone, and
        /// is false for an empty zone. A null schedule clears SubscriptionId and Timezone together
        /// with Schedule.
        /// </summary>
        private static void UpdateSubscription(string id, string subscriptionId, string schedule, ExtensionSettings extSettings, ISessionContext sessionContext, string timezone, int? dstShift, DateTime startDateTime)
        {
            var dst = !string.IsNullOrEmpty(timezone) && DateTimeConversions.GetTimeZoneInfo(timezone).IsDaylightSavingTime(startDateTime);
            using (var connection = new Connection(sessionContext))
            {
                var cmd = new Update(ReportsTable);
                cmd.Connection = connection;
                cmd.SetValue("SubscriptionId", schedule == null ? null : subscriptionId);
                cmd.SetValue("Schedule", schedule);
                cmd.SetValue("Timezone", schedule == null ? null : timezone);
                cmd.SetValue("DST", dst);
                cmd.AddWhere(r => r.tf["Id"] == id);
                cmd.Execute();
            }
        }

        /// <summary>
        /// A null DST reads as false and a null PublishedTo as an empty string. ServerDST reflects
        /// the server's own zone at the moment of reading.
        /// </summary>
        private static ReportItem ToReportItem(Record record)
        {
            return new ReportItem
            {
                Id = (string)record.tf["Id"],
                Name = (string)record.tf["Name"],
                DisplayName = (string)record.tf["DisplayName"],
                Description = (string)record.tf["Description"],
                GroupName = (string)record.tf["GroupName"],
                ParameterValues = (string)record.tf["ParameterValues"],
                PublishedTo = (string)record.tf["PublishedTo"] ?? string.Empty,
                ScheduleId = (string)record.tf["SubscriptionId"],
                Schedule = (string)record.tf["Schedule"],
                Timezone = (string)record.tf["Timezone"],
                DST = !record.tf["DST"].IsNull() && (bool)record.tf["DST"],
                ServerDST = TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now)
            };
        }
    }
}
