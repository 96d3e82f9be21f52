/*
 * Builds a fixed set of table references once, when the type is first used, and exposes it through
 * the public TableRefs list. Each name from the private list gets a trailing "#" unless it already
 * has one, so plain names and BO-style names end up in the same form.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.MetadataServices
{
    #region BusinessObject Protection

    public static class ProtectedBusinessObjects
    {
        /// <summary>
        /// Source names. Entries may already carry "#", alone at the end or followed by a suffix.
        /// They are copied into TableRefs by the static constructor and not read anywhere else.
        /// </summary>
        private static readonly List<string> s_tableNames = new List<string>
        {
            "CurrencyCode",
            "FRS_SlaveTenants#",
            "APITrustedHost#",

            "Frs_AuthenticationProvider#Saml",
            "Frs_AuthenticationProvider#Ldap",
            "Frs_AuthenticationProvider#OpenId",
            "Frs_AuthenticationProvider#OpenIdConnect",
            "Frs_AuthenticationProvider#WindowsIntegrated",

            "TenantEmailConfiguration",
            "TenantEmailConfigurationProtocol",
            "TenantEmailContactBOMode",
            "TenantEmailCustomBOMode",
            "TenantEmailMailboxMapping",
            "TenantEmailMailboxProtocol",
            "TenantEmailMboxAuthMethod",
            "TenantEmailStatusMapping",
            "TenantEmailSubjectLine",

            "Frs_MetadataValidation_AutoFix#",
            "Frs_MetadataValidation_AutoFixCategory#",
            "Frs_MetadataValidation_Config",
            "Frs_MetadataValidation_Run#",
            "Frs_MetadataValidation_Run_Logs",

            "Frs_data_escalation_watch",
            "Frs_def_workflow_definition",
            "Frs_data_workflow_history",
            "Frs_data_workflow_instance",
            "Frs_ops_project",
            "Frs_ops_package",

            "Journal#RemoteControlSession",
            "Frs_RC_SessionStatus",

            "Frs_def_integration_sap_config#",
            "FRS_Baseline",
            "FRS_BaselineLog",
            "LoggingConfiguration",
            "ScheduleEntry",
            "ScheduleEntry#DailySchedule",
            "ScheduleEntry#HourlySchedule",
            "ScheduleEntry#MonthlySchedule",
            "ScheduleEntry#WeeklySchedule",
            "ScheduleEntry#YearlySchedule",
            "ScheduleEntry#OneTimeSchedule",

            "FRS_TimeZone_IANA#"
        };

        /// <summary>
        /// Static field initializers run before the static constructor body, so this list already
        /// exists, empty, when the loop below fills it.
        /// </summary>
        public static List<string> TableRefs = new List<string>();

        /// <summary>
        /// Runs once per application domain, before the first access to TableRefs, so callers
        /// always see the list filled.
        /// </summary>
        static ProtectedBusinessObjects()
        {
            // Order is kept. Duplicate names would give duplicate references, because nothing here
            // filters them.
            foreach (var tableName in s_tableNames)
            {
                TableRefs.Add(FormatAsTableRef(tableName));
            }
        }

        private static string FormatAsTableRef(string tableName)
        {
            // Examples: "CurrencyCode" becomes "CurrencyCode#", while "FRS_SlaveTenants#" and
            // "ScheduleEntry#DailySchedule" are returned unchanged.
            if (!tableName.Contains("#"))
            {
                return tableName + "#";
            }
            // Note BO definitions have # in their table names
            return tableName;
        }
    }

    #endregion
}
