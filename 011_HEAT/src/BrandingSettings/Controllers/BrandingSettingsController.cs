/*
 * Reads branding rows from the styling table and picks the one that applies to an application and
 * role. GetSettings loads every row and keeps those whose application id matches the enum by name
 * or by number. GetLastHierarchySetting then tries the role's own setting, then the Default
 * role's, then a row with neither role nor org unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.BrandingSettings.Enums;
using HEAT.BrandingSettings.Models;

namespace HEAT.BrandingSettings.Controllers
{
    public static class BrandingSettingsController
    {
        public const string Default = "Default";

        private const string StylingTable = "frs_def_styling";

        public static BrandingSetting GetLastHierarchySetting(ApplicationType applicationType, string host, string role, ISessionContext sessionContext)
        {
            var settings = GetSettings(applicationType, sessionContext);
            if (settings.Count == 0)
                return null;

            BrandingSetting setting = null;
            // A role equal to Default, in any case, skips the role lookup, since the next step
            // would find the same row.
            if (!string.IsNullOrEmpty(role) && !string.Equals(role, Default, StringComparison.OrdinalIgnoreCase))
                setting = settings.FirstOrDefault(s => string.Equals(s.RoleId, role, StringComparison.OrdinalIgnoreCase));
            // Each step takes the first matching row in query order, so duplicate rows for a role
            // resolve to whichever the query returns first.
            return setting
                ?? settings.FirstOrDefault(s => string.Equals(s.RoleId, Default, StringComparison.OrdinalIgnoreCase))
                ?? settings.FirstOrDefault(s => string.IsNullOrEmpty(s.RoleId) && string.IsNullOrEmpty(s.OrgUnitId));
        }

        private static List<BrandingSetting> GetSettings(ApplicationType applicationType, ISessionContext sessionContext)
        {
            // Rows may store the application as its name or its number, e.g. ITSM matches "ITSM"
            // or "1".
            var applicationIds = new[] { applicationType.ToString(), ((int)applicationType).ToString() };
            using (var connection = new Connection(sessionContext))
            {
                var query = new DataLayer.Query { Connection = connection };
                query.AddTable(StylingTable);
                query.AddFields("RecId", "Definition", "ApplicationId", "RoleId", "OrgUnitId");
                // Filtering by application happens in memory, after all styling rows have been
                // read.
                return query.Select(r => new BrandingSetting
                    {
                        RecId = r.tf["RecId"].FetchString(),
                        Definition = r.tf["Definition"].FetchString(),
                        StyleApplicationId = r.tf["ApplicationId"].FetchString(),
                        RoleId = r.tf["RoleId"].FetchString(),
                        OrgUnitId = r.tf["OrgUnitId"].FetchString()
                    })
                    .Where(s => applicationIds.Contains(s.StyleApplicationId, StringComparer.OrdinalIgnoreCase))
                    .ToList();
            }
        }
    }
}
