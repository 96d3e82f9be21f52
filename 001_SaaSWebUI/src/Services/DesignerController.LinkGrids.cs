/*
 * Designer helpers for link fields. DeleteUserOptionsByName removes saved user options under a
 * given name, plus prefixed variants ending in "#->" and that name.
 * GetLinkFieldGridControlProperty lists the grids defined on the table that a link field points
 * to. The list can be shown as name and display-name pairs sorted for the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public static partial class DesignerController
    {
        /// <summary>
        /// Deletes options named exactly name, and also those matching "$", any text, then "#-&gt;"
        /// and name at the end. A null or empty name deletes nothing, so an empty pattern can never
        /// match broadly.
        /// </summary>
        private static void DeleteUserOptionsByName(Connection connection, string name, ISessionContext sessionContext)
        {
            if (String.IsNullOrEmpty(name))
                return;

            using (Delete delete = new Delete("UserOptions") { Connection = connection })
            {
                delete.AddWhere(r => r.tf["OptionName"] == (DataValue)name || SQLFunctions.Like(r.tf["OptionName"], (DataValue)("$%#->" + name)));
                delete.Execute();
            }
        }

        /// <summary>
        /// Returns null when the table, the field or its link target is missing. When the link
        /// exists, it returns a list, which may be empty. Grids match the link table ignoring case.
        /// A blank display name falls back to the grid name, and the sort is by that display text.
        /// </summary>
        private static List<NameDisplayPair> GetLinkFieldGridControlProperty(string tableRef, string fieldRef, ISessionContext sessionContext)
        {
            List<NameDisplayPair> grids = null;
            var tableMd = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            IFieldMetaData fieldMd;

            if (tableMd != null && tableMd.Fields.TryGetValue(fieldRef, out fieldMd))
            {
                if (fieldMd.Link != null && fieldMd.Link.LinkTableRef != null)
                {
                    grids = Meta.Readonly.GetAll<IGridMetaData>(sessionContext)
                        .Where(g => String.Equals(g.TableRef, fieldMd.Link.LinkTableRef, StringComparison.OrdinalIgnoreCase))
                        .Select(g => new NameDisplayPair { Name = g.Name, DisplayName = String.IsNullOrEmpty(g.DisplayName) ? g.Name : g.DisplayName })
                        .ToList();
                    grids.Sort((a, b) => String.Compare(a.DisplayName, b.DisplayName));
                }
            }

            return grids;
        }
    }
}
