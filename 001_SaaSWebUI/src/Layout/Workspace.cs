/*
 * Serializable data holder for one workspace entry. XmlWorkspaceList fills its fields from a
 * Workspace element's attributes and copies a child Configuration element's attributes into
 * Configuration.
 */
using System;
using System.Collections.Generic;

using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Layout
{
    [Serializable]
    public class Workspace
    {
        public string ID;
        public string LayoutName;
        public string Name;
        public string Behavior;
        public string Profile;
        public string Link;
        public string Module;
        public bool RecentList;
        public bool Default;
        public bool Visible;
        public bool VisibleInMainMenu;
        public bool Closable;
        public bool Searchable;
        public bool AdminRoleRequired;
        public Dictionary<string, object> Configuration;
        public ExpressionMetaData HiddenExpression;
    }
}
