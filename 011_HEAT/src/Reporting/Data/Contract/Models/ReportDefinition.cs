/*
 * One report definition row as ReportDefinitionRepository reads it: identity, owner, global and
 * default flags, data source, type selector, language and role. When read from the database, only
 * UserId and Role can be null.
 */
using HEAT.Reporting.Data.Contract.Enums;

namespace HEAT.Reporting.Data.Contract.Models
{
    public class ReportDefinition
    {
        public string RecId { get; set; }

        public string Name { get; set; }

        public string UserId { get; set; }

        public bool IsGlobal { get; set; }

        public bool IsDefault { get; set; }

        public string DataSourceName { get; set; }

        public DataSourceType DataSourceType { get; set; }

        public string TypeSelector { get; set; }

        public string LanguageId { get; set; }

        public string Role { get; set; }
    }
}
