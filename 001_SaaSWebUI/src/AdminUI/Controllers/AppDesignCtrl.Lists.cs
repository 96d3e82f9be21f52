/*
 * Builds the object lists used by the application designer. Every list starts from
 * GetAllBusinessObjects rows, where row[0] is the table ref, and drops objects the module filter
 * disables. The stored-prompt list is narrowed further to tables flagged IsBradalinOwned.
 * GetSavedSearches counts saved searches per object, and GetNewObjectData proposes a table ref
 * that no existing table uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Modularization;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.DbMaintenance.DBMaintain;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class AppDesignCtrl
    {
        public static IEnumerable<string[]> GetBusinessObjects(bool bGetDetails, ISessionContext ctx)
        {
            // Empty rows are dropped before row[0] is read, so the module filter never indexes
            // past an empty array.
            return GetAllBusinessObjects(bGetDetails, ctx)
                .Where(row => row.Length > 0 && !ModuleMetaDataFilter.Instance.IsDisabledObject(row[0], ctx))
                .ToList();
        }

        public static IEnumerable<string[]> GetBusinessObjectsForStoredPrompts(bool bGetDetails, ISessionContext ctx)
        {
            // Case-insensitive set of table refs, so a row holding "incident#" still matches the
            // stored "Incident#".
            var owned = new HashSet<string>(
                Meta.Readonly.GetAll<ITableMetaData>(ctx).Where(t => t.IsBradalinOwned).Select(t => t.TableRef),
                StringComparer.OrdinalIgnoreCase);
            return GetBusinessObjects(bGetDetails, ctx).Where(row => owned.Contains(row[0])).ToList();
        }

        public static IEnumerable<string[]> GetExtensibleBusinessObjects(ISessionContext ctx)
        {
            return GetObjects(ctx, "Bradalin_def_tables", "TableRef", "DesignerName", null, true, ExtensibleBusinessObjects);
        }

        public static IEnumerable<object> GetSavedSearches(ISessionContext ctx)
        {
            // Searches with no ObjectId are skipped. The rest are grouped case-insensitively and
            // sorted by table ref, giving one { TableRef, Count } entry per object.
            return Meta.Readonly.GetAll<ISearchMetaData>(ctx)
                .Where(s => !string.IsNullOrEmpty(s.ObjectId))
                .GroupBy(s => s.ObjectId, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => (object)new { TableRef = g.Key, Count = g.Count() })
                .ToList();
        }

        public static string GetNewObjectData(string strRefBase, ISessionContext ctx)
        {
            // Whitespace and trailing '#' are removed first, so the input " Task# " becomes
            // "Task". An empty or null input falls back to "NewObject".
            var baseName = (strRefBase ?? string.Empty).Trim().TrimEnd('#');
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = "NewObject";
            }

            var existing = new HashSet<string>(
                Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(ctx).Select(t => t.TableRef),
                StringComparer.OrdinalIgnoreCase);

            var name = baseName;
            // Suffixes are tried in order, and each one replaces the previous. If "Task#" and
            // "Task1#" both exist, the next try is "Task2#". The returned TableRef keeps the '#',
            // while DisplayName does not.
            for (int i = 1; existing.Contains(name + "#"); i++)
            {
                name = baseName + i;
            }

            return JsonObject.ObjectToJson(new { TableRef = name + "#", DisplayName = name });
        }

        public static bool DeleteObject(string strRef, ISessionContext context)
        {
            // The cast picks the overload that takes a SyncResult and passes no result object.
            return DeleteObject(strRef, context, (SyncResult)null);
        }
    }
}
