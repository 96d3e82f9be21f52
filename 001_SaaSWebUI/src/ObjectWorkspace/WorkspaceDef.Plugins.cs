/*
 * Maps each plugin name used by a form view's child panel in the named layout to the name of the
 * form view that holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ObjectWorkspace
{
    public static partial class WorkspaceDef
    {
        public static Dictionary<string, string> GetWorkspacePluginData(string layoutName, ISessionContext sessionContext)
        {
            // Keys are case-insensitive, so "Chart" and "chart" count as one plugin.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var layout = Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext);
            if (layout == null || layout.Views == null)
            {
                // A missing layout or view list gives an empty map rather than null.
                return result;
            }

            foreach (var formView in layout.Views.OfType<IFormViewMetaData>())
            {
                if (formView.ChildPanels == null)
                {
                    continue;
                }

                foreach (var childPanel in formView.ChildPanels.Where(cp => !string.IsNullOrWhiteSpace(cp.PluginName)))
                {
                    // For a repeated plugin name, the first form view in layout order wins.
                    if (!result.ContainsKey(childPanel.PluginName))
                    {
                        result.Add(childPanel.PluginName, formView.Name);
                    }
                }
            }

            return result;
        }
    }
}
