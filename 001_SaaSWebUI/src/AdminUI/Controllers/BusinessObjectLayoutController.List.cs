/*
 * Builds the admin list of business object layouts and saves layout definitions. The list starts
 * from LoadLayouts, re-reads each layout's full metadata to get its views, then scans every role's
 * workspace configuration to flag layouts in use. Saving deserializes the JSON definition and
 * writes it in one transaction, choosing insert, rename or update from the original name. It
 * returns the stored modification time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
    static partial class BusinessObjectLayoutController
    {
        public static IEnumerable<BusinessObjectLayoutListItem> LoadLayoutsList(string tableRef, bool isMobile, ISessionContext session)
        {
            // Layouts that disappear between the two reads drop out at the null check. A view
            // counts as default when its name matches DefaultViewName exactly, case included.
            var result = LoadLayouts(tableRef, isMobile, session)
                .Select(l => Meta.Readonly.Get<ILayoutMetaData>(l.Name, session))
                .Where(l => l != null)
                .Select(l => new BusinessObjectLayoutListItem
                {
                    Name = l.Name,
                    IsFrsOwned = l.IsBradalinOwned,
                    ModifiedBy = l.ModifiedBy,
                    ModifiedDate = l.LastModified,
                    AuditInfo = string.Format("{0} {1:g}", l.ModifiedBy, l.LastModified),
                    Views = (l.Views ?? new List<IViewMetaData>()).Select(v => new LayoutView
                    {
                        Name = v.Name,
                        ViewType = v.Type.ToString(),
                        IsDefault = string.Equals(v.Name, l.DefaultViewName, StringComparison.Ordinal)
                    }).ToList()
                })
                .ToList();

            foreach (var roleWindowOption in Meta.Readonly.GetAll<IRoleWindowOptions>(session))
            {
                // Each role's mobile or desktop workspaces are searched, following isMobile. A
                // role without workspaces counts as having none.
                var workspaces = (isMobile ? roleWindowOption.MobileWorkspaces : roleWindowOption.Workspaces) ?? new List<IWorkspaceConfig>();
                foreach (var item in result)
                {
                    // Quoting the name makes the plain text search match whole JSON strings, so
                    // "Incident.Layout" does not match inside "Incident.Layout1".
                    var quotedName = "\"" + item.Name + "\"";
                    if (workspaces.Any(w => w.jsonConfig != null && w.jsonConfig.Contains(quotedName)))
                    {
                        item.IsUsed = true;
                        // Runs once for each role whose workspaces use the layout.
                        AddRole(result, item.Name, roleWindowOption, session);
                    }
                }
            }

            return result;
        }

        public static string GetUniqueLayoutBaseName(string tableRef, ISessionContext session)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, session);
            // Without stored table metadata, the ref itself, minus any trailing '#' characters,
            // forms the prefix.
            var baseName = (table != null ? table.TableName : (tableRef ?? string.Empty).TrimEnd('#')) + ".Layout";
            var existing = new HashSet<string>(Meta.Readonly.GetAll<ILayoutMetaData>(session).Select(l => l.Name), StringComparer.OrdinalIgnoreCase);

            var name = baseName;
            // Appends 1, 2, and so on until the name is free, ignoring case. For example, with
            // Incident.Layout and Incident.Layout1 taken, it returns Incident.Layout2.
            for (int i = 1; existing.Contains(name); i++)
            {
                name = baseName + i;
            }

            return name;
        }

        public static DateTime SaveLayout(string originalName, string layoutName, string tableRef, string layoutDef, ISessionContext session)
        {
            var layout = JsonObject.JsonToObject<LayoutMetaData>(layoutDef);
            layout.Name = layoutName;
            layout.TableRef = tableRef;

            using (var connection = new Connection(session))
            {
                var txn = connection.StartTransaction();

                // An empty original name, or one that is not found, means a new layout is
                // inserted. A changed name deletes the old entry and inserts under the new one;
                // otherwise the layout is updated in place.
                var existing = string.IsNullOrEmpty(originalName) ? null : Meta.Readonly.Get<ILayoutMetaData>(originalName, session, connection);
                if (existing == null)
                {
                    Meta.Writable.Insert(layout, session, connection);
                }
                else if (!string.Equals(originalName, layoutName, StringComparison.Ordinal))
                {
                    Meta.Writable.Delete<LayoutMetaData>(originalName, session, connection);
                    Meta.Writable.Insert(layout, session, connection);
                }
                else
                {
                    Meta.Writable.Update(layout, session, connection);
                }

                // If the owning table's metadata exists, it is written back inside the same
                // transaction.
                var table = Meta.Readonly.Get<TableMetaData>(tableRef, session, connection);
                if (table != null)
                {
                    Meta.Writable.Update(table, session, connection);
                }

                txn.Commit();

                // Read after the commit; if the layout cannot be found, the current UTC time is
                // returned.
                var saved = Meta.Readonly.Get<ILayoutMetaData>(layoutName, session, connection);
                return saved != null ? saved.LastModified : DateTime.UtcNow;
            }
        }
    }
}
