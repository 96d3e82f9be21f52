/*
 * Dashboard holds one dashboard definition: its fields, audit values, translations and parts keyed
 * by a display label. The static read methods open a connection from the session context and
 * delegate to connection-based overloads. Get returns a dashboard only when exactly one match is
 * found. getInsert does not write anything itself. It appends deferred actions to a caller-owned
 * list. The caller later runs them with a connection and a result list, and they perform the
 * insert, the change log and the role defaults, then the translation and part updates.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;

using MetaDataDefinition.Attributes;

using DataLayer;

using SaaS.StandardizedMetadata;
using SaaS.WebUI.Dashboard;
using MetaDataDefinition;

namespace SaaS.WebUI.MetadataServices
{
    [Serializable]
    public partial class Dashboard
    {
        [Id]
        public string Id { get; set; }

        [DisplayNameField]
        public string Name { get; set; }
        public string Description { get; set; }
        public string GroupName { get; set; }
        public string OwnerId { get; set; }
        /// <summary>
        /// Receives the itemDefinition argument in every constructor that takes one.
        /// </summary>
        public string Items { get; set; }
        public string RoleScope { get; set; }
        public bool RefreshOnSelect { get; set; }
        public bool JsonDashboard { get; set; }
        public int AutoRefresh { get; set; }

        /// <summary>
        /// Handed to DashboardPartDefinitionUpdate.AddTranslation when the dashboard is inserted.
        /// </summary>
        public List<FieldTranslation> localeInfo { get; set; }
        /// <summary>
        /// Keys follow the "Name ( partId )" form built by GetDashboardPartLists.
        /// </summary>
        public Dictionary<string, DashboardPart> DashboardParts { get; set; }

        /// <summary>
        /// getInsert strips this from the row values and applies it after the insert through
        /// DashboardController.UpdateRoleDefaults.
        /// </summary>
        public string RoleDefault { get; set; }

        /// <summary>
        /// getInsert stamps the current UTC time only when this is earlier than the fixed default
        /// date the shorter constructors pass. An example is the DateTime.MinValue left by the
        /// parameterless constructor.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime LastModified { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string CreatedBy { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string LastModBy { get; set; }

        /// <summary>
        /// Forwards a fixed default date and empty CreatedBy/LastModBy. getInsert replaces the
        /// empty strings with the session login.
        /// </summary>
        public Dashboard(string id, string name, string description, string groupName, string ownerId, string itemDefinition, string rolescope, bool refresh, int autorefresh, bool jsondashboard)
            : this(id, name, description, groupName, ownerId, itemDefinition, rolescope, refresh, autorefresh, jsondashboard,
                  new DateTime(2000, 1, 1), String.Empty, String.Empty)
        {
        }

        public Dashboard(string id, string name, string description, string groupName, string ownerId, string itemDefinition, string rolescope, bool refresh, int autorefresh, bool jsondashboard, DateTime lastModified, string createdBy, string lastModBy)
        {
            Id = id;
            Name = name;
            Description = description;
            GroupName = groupName;
            OwnerId = ownerId;
            Items = itemDefinition;
            RoleScope = rolescope;
            RefreshOnSelect = refresh;
            AutoRefresh = autorefresh;
            JsonDashboard = jsondashboard;
            LastModified = lastModified;
            CreatedBy = createdBy;
            LastModBy = lastModBy;
        }

        /// <summary>
        /// Leaves RefreshOnSelect and JsonDashboard false and AutoRefresh zero, as does its full
        /// overload below.
        /// </summary>
        public Dashboard(string id, string name, string description, string groupName, string ownerId, string itemDefinition, string rolescope)
            : this(id, name, description, groupName, ownerId, itemDefinition, rolescope,
                  new DateTime(2000, 1, 1), String.Empty, String.Empty)
        {
        }

        public Dashboard(string id, string name, string description, string groupName, string ownerId, string itemDefinition, string rolescope, DateTime lastModified, string createdBy, string lastModBy)
        {
            Id = id;
            Name = name;
            Description = description;
            GroupName = groupName;
            OwnerId = ownerId;
            Items = itemDefinition;
            RoleScope = rolescope;
            LastModified = lastModified;
            CreatedBy = createdBy;
            LastModBy = lastModBy;
        }

        /// <summary>
        /// Leaves every property at its default, so LastModified is DateTime.MinValue and the lists
        /// are null.
        /// </summary>
        public Dashboard()
        {
        }

        public static List<Dashboard> GetAll(ISessionContext session, Dictionary<string, List<FieldTranslation>> locales)
        {
            // Passes an empty record id, whereas Get passes a specific id to the same lookup.
            return GetItems(session, locales, String.Empty);
        }

        private static List<Dashboard> GetItems(ISessionContext _sessionContext, Dictionary<string, List<FieldTranslation>> locales, string recId)
        {
            // The using block disposes the connection as soon as the connection-based overload
            // returns.
            using (var cn = new DataLayer.Connection(_sessionContext))
            {
                return GetItems(cn, locales, recId);
            }
        }

        public static Dictionary<string, DashboardPart> GetDashboardPartLists(List<DbDashboardPart> dBDashboardparts, string Id)
        {
            // Keeps only the rows for this dashboard and sorts them by Type before they are added
            // to the dictionary.
            var dBparts = dBDashboardparts.Where(parts => parts.DashboardId == Id).OrderBy(parts => parts.Type);

            var dashboardparts = new Dictionary<string, DashboardPart>();
            foreach (var dBpart in dBparts)
            {
                // A part named "Sales" with id "42" gets the key "Sales ( 42 )". Duplicate keys
                // are overwritten by the indexer instead of throwing.
                dashboardparts[dBpart.Name + " ( " + dBpart.DashboardpartId + " )"] = new DashboardPart(dBpart.DashboardpartId, dBpart.Name, dBpart.Type, dBpart.Config);
            }
            return dashboardparts;
        }

        public static Dashboard Get(ISessionContext session, Dictionary<string, List<FieldTranslation>> locales, string id)
        {
            var attrs = GetItems(session, locales, id);
            // Zero matches or more than one match both yield null.
            return (attrs != null && attrs.Count == 1) ? attrs[0] : null;
        }

        public static Dashboard Get(IConnection connection, Dictionary<string, List<FieldTranslation>> locales, string id)
        {
            var attrs = GetItems(connection, locales, id);
            return (attrs != null && attrs.Count == 1) ? attrs[0] : null;
        }

        private static List<DbDashboardPart> GetDBDashboardparts(ISessionContext sessionContext, string dashboardId)
        {
            using (var cn = new Connection(sessionContext))
            {
                return GetDBDashboardparts(cn, dashboardId);
            }
        }

        private static string GetTypeString(string partType)
        {
            // Any value other than the three cases, including null, keeps this fallback label.
            string dashboardpartType = "Special Dashboardpart";
            switch (partType)
            {
                case "dashboardchartpanel":
                    dashboardpartType = "Chart Dashboardpart";
                    break;
                case "dashboardobjectgrid":
                    dashboardpartType = "Grid Dashboardpart";
                    break;
                case "dashboardmspgridpart":
                    dashboardpartType = "Grid Dashboardpart for MSP";
                    break;
            }
            return dashboardpartType;
        }

        public static void getInsert(List<Action<IConnection, List<TransactionalResult>>> _actions, Dashboard d, ISessionContext _sessionContext, XElement newXml, bool inMemoryValidator, object validatorSqlSchemaState)
        {
            IDictionary<string, object> values = null;
            values = DashboardPartDefinitionUpdate.ObjectToDictionary(d);
            // RoleDefault is removed so it is not written with the row values. It is applied after
            // the insert instead.
            values.Remove("RoleDefault");
            var i = new Insert("Frs_def_dashboards");
            i.InMemoryValidator = inMemoryValidator;
            // A fresh id is generated only to be replaced when the dashboard already carries a
            // non-empty Id.
            var recId = DataLayer.ODB.NewGuid(_sessionContext.ApplicationID());
            if (!String.IsNullOrEmpty(d.Id))
            {
                recId = d.Id;
            }
            i.SetValue("Id", recId);
            i.SetValue("Layout", "0");
            i.SetValue("LayoutConfig", "{}");
            i.SetValue("Render", "0");
            i.SetValue("Contexts", "[]");
            DashboardPartDefinitionUpdate.SetQueryValues(i, values);
            // An empty creator or modifier falls back to the current session login.
            i.SetValue("CreatedBy", String.IsNullOrEmpty(d.CreatedBy) ? _sessionContext.LoginID() : d.CreatedBy);
            i.SetValue("LastModBy", String.IsNullOrEmpty(d.LastModBy) ? _sessionContext.LoginID() : d.LastModBy);
            i.SetValue("CreateddateTime", d.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : d.LastModified);
            i.SetValue("LastModDateTime", d.LastModified < new DateTime(2000, 1, 1) ? DateTime.UtcNow : d.LastModified);
            // Built now but logged only when the action runs. OpType "C" and an ObjectId such as
            // "Sales (abc)" identify the created dashboard.
            var dashboardState = new ChangeLogState { ToLog = true, OpType = "C", ObjectId = $"{d.Name} ({recId})", ObjectType = MetadataType.PortalPages.ToString(), OldXml = null, NewXml = newXml, OnBusinessObject = newXml.ReadBusinessObjectB4Pluralized() };
            // Captures i, recId and dashboardState. When the caller invokes it, the insert, the
            // change log and the role defaults run in that order on connection c. An exception
            // skips the remaining steps and is recorded in transactionalResult instead of
            // propagating.
            _actions.Add((IConnection c, List<TransactionalResult> transactionalResult) =>
            {
                try
                {
                    i.Connection = c;
                    i.Execute();

                    ChangeLogger.LogChangeLog(_sessionContext, c, dashboardState);

                    DashboardController.UpdateRoleDefaults(recId, d.RoleDefault, c);
                }
                catch (Exception e)
                {
                    if (inMemoryValidator)
                    {
                        // In validator mode only the message is kept. Messages starting with
                        // "Warning:" become warnings in both branches.
                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                            : new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                    }
                    else
                    {
                        // Outside validator mode an error result carries the exception object
                        // itself rather than just its message.
                        transactionalResult.Add(e.Message.StartsWith("Warning:")
                            ? new TransactionalResult(TransactionalResult.TransactionalWarning, e.Message)
                            : new TransactionalResult(TransactionalResult.TransactionalError, e));
                    }
                }
            }
            );
            // These receive the same action list after the insert action was added. Anything they
            // append therefore runs after the dashboard row is inserted.
            DashboardPartDefinitionUpdate.AddTranslation(recId, d.localeInfo, _actions, _sessionContext, inMemoryValidator, validatorSqlSchemaState);
            UpdateDashboardParts(recId, _actions, d, _sessionContext, inMemoryValidator);
        }
    }
}
