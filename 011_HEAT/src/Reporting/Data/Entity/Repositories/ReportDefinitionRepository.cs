using System;
using System.Collections.Generic;
using HEAT.Reporting.Data.Contract.Enums;
using HEAT.Reporting.Data.Contract.Models;

namespace HEAT.Reporting.Data.Entity.Repositories
{
    public class ReportDefinitionRepository : IDisposable
    {
        private readonly string connectionString;

        public ReportDefinitionRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public ReportDefinition GetDefault(string dataSourceName, string typeSelector, DataSourceType dataSourceType, string languageId, string role)
        {
            throw new NotImplementedException("Report definitions are stored in the reporting database.");
        }

        public IEnumerable<ReportDefinition> GetByUserIdAndLanguageId(string userId, string dataSourceName, string typeSelector, DataSourceType dataSourceType, string languageId)
        {
            throw new NotImplementedException("Report definitions are stored in the reporting database.");
        }

        public void Dispose()
        {
        }
    }
}
