/*
 * Lists tree metadata whose name starts with the query, ignoring case, sorted by name, each with
 * its id, name and indented JSON definition. An empty query returns every tree, including nameless
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.MVC.DirectControllers
{
    public partial class TreeAdminController
    {
        public static List<TreeListItem> GetTreeMetaList(string query, ISessionContext sessionContext)
        {
            return Meta.Readonly.GetAll<ITreeMetaData>(sessionContext)
                .Where(t => string.IsNullOrEmpty(query) || (t.Name != null && t.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .Select(t => new TreeListItem { Id = t.Id, Name = t.Name, Definition = GetIndentedJson(t) })
                .ToList();
        }
    }
}
