/*
 * Reads and writes self-service dashboard definitions stored in one table with name, user type,
 * version and configuration. The list and single-record reads share one field list and map rows
 * through ToSelfServiceDashboard. UpdateSelfServiceDashboard decides insert or update by first
 * reading the record on its own connection, then writes on a second one. All three public methods
 * throw when the session context is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.Dashboard.src
{
    public partial class SelfServiceDashboardController
    {
        private const string SelfServiceDashboardTable = "Frs_def_selfservicedashboard";

        public static List<SelfServiceDashboard> getSelfServiceDashboardList(global::DataLayer.ISessionContext context, string version)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(SelfServiceDashboardTable);
                query.AddFields("RecId", "Name", "UserType", "Version", "Configuration");
                // An empty or null version returns dashboards of all versions; results are ordered
                // by name.
                if (!string.IsNullOrEmpty(version))
                {
                    query.AddWhere(r => r.tf["Version"] == version);
                }
                query.AddOrderBy(r => r.tf["Name"]);
                return query.Select(ToSelfServiceDashboard).ToList();
            }
        }

        public static SelfServiceDashboard getSelfServiceDashboardConfigRecId(global::DataLayer.ISessionContext context, string recId)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(SelfServiceDashboardTable);
                query.AddFields("RecId", "Name", "UserType", "Version", "Configuration");
                query.AddWhere(r => r.tf["RecId"] == recId);
                // Returns null when no record has this RecId.
                return query.Select(ToSelfServiceDashboard).FirstOrDefault();
            }
        }

        public static string UpdateSelfServiceDashboard(SelfServiceDashboardRequestModel selfServiceDashboardModel, global::DataLayer.ISessionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            // A missing model or a blank name is rejected before anything is read or written.
            if (selfServiceDashboardModel == null || string.IsNullOrWhiteSpace(selfServiceDashboardModel.Name))
                throw new ArgumentException(S._S("The self-service dashboard needs a name."));

            string recId = selfServiceDashboardModel.RecId;
            // A record counts as new when no RecId is given or the RecId is not found; in the
            // second case the supplied RecId is kept for the insert. For example, a model with
            // RecId X and no stored row inserts a row with RecId X.
            bool isNew = string.IsNullOrEmpty(recId) || getSelfServiceDashboardConfigRecId(context, recId) == null;
            using (var connection = new Connection(context))
            {
                InsertUpdate command;
                if (isNew)
                {
                    recId = string.IsNullOrEmpty(recId) ? ODB.NewGuid(context.ApplicationID()) : recId;
                    command = new Insert(SelfServiceDashboardTable);
                    command.SetValue("RecId", recId);
                }
                else
                {
                    var update = new Update(SelfServiceDashboardTable);
                    update.AddWhere(r => r.tf["RecId"] == recId);
                    command = update;
                }

                using (command)
                {
                    command.Connection = connection;
                    // The name is stored trimmed, so surrounding spaces never reach the table.
                    command.SetValue("Name", selfServiceDashboardModel.Name.Trim());
                    command.SetValue("UserType", selfServiceDashboardModel.UserType);
                    command.SetValue("Version", selfServiceDashboardModel.Version);
                    command.SetValue("Configuration", selfServiceDashboardModel.Configuration);
                    command.Execute();
                }
            }

            return recId;
        }

        /// <summary>
        /// Maps one row to the model; a null UserType becomes an empty string while the other
        /// fields pass through as read.
        /// </summary>
        private static SelfServiceDashboard ToSelfServiceDashboard(Record r)
        {
            return new SelfServiceDashboard
            {
                RecId = r.tf["RecId"].FetchString(),
                Name = r.tf["Name"].FetchString(),
                UserType = r.tf["UserType"].FetchString() ?? string.Empty,
                Version = r.tf["Version"].FetchString(),
                Configuration = r.tf["Configuration"].FetchString()
            };
        }
    }
}
