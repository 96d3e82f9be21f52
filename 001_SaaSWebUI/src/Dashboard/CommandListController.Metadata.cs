/*
 * Lists metadata for dashboard command pickers: the grids defined on one business object, and the
 * business objects that have at least one validation list. Both methods read from read-only
 * metadata and return string arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Dashboard
{
    public static partial class CommandListController
    {
        public static List<string[]> GetGridsByBusinessObject(ISessionContext sessionContext, string objectId)
        {
            if (string.IsNullOrEmpty(objectId))
                return new List<string[]>();

            // A trailing '#' is trimmed from both sides before comparing, so "Abc#" and "Abc"
            // match, and the comparison ignores case.
            var tableRef = objectId.TrimEnd('#');
            // Each result is [name, label], where the label is the display name or, when that is
            // empty, the name.
            return DataLayer.Meta.Readonly.GetAll<IGridMetaData>(sessionContext)
                .Where(g => g.TableRef != null && string.Equals(g.TableRef.TrimEnd('#'), tableRef, StringComparison.OrdinalIgnoreCase))
                .OrderBy(g => g.DisplayName ?? g.Name)
                .Select(g => new[] { g.Name, string.IsNullOrEmpty(g.DisplayName) ? g.Name : g.DisplayName })
                .ToList();
        }

        public static List<string[]> GetBusinessObjectsHavingValidationList(ISessionContext sessionContext)
        {
            var tablesWithLists = new HashSet<string>(
                DataLayer.Meta.Readonly.GetAll<IValidationListDefinition>(sessionContext)
                    .Where(v => !string.IsNullOrEmpty(v.TableRef))
                    .Select(v => v.TableRef),
                StringComparer.OrdinalIgnoreCase);

            // A table row is kept when its first element names a table that owns a validation
            // list, compared case-insensitively.
            return DataLayer.MetadataUtils.GetUserDisplayTableNames(sessionContext)
                .Where(t => tablesWithLists.Contains(t[0]))
                .ToList();
        }
    }
}
