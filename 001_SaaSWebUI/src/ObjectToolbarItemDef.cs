using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ServiceManager.MetaDataDefinition.Revisions.R1;
using ServiceManager.MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI
{
    // <summary>
    // This class is used to surface default object toolbar items, such as create, edit, delete
    // from the default toolbar. These default values are used in the same way that action items
    // are, allowing the item to be toggled between a menu item or button or even just text.
    // </summary>
    public partial class ObjectToolbarItemDef 
    {
        public ObjectToolbarItemKind Kind;
        public bool HideText;
        public bool UseCustomText;
        public string Text;
        public bool HideIcon;
        public string Icon;
        public string ToolTip;
        public string ActionId;
        public ObjectToolbarCommand Command;
        public List<ObjectToolbarItemDef> Submenu;
        public IExpressionMetaData HiddenExpression;
        public IExpressionMetaData DisabledExpression;
        public string Parameter1;
        public string Parameter2;
        public string ActionType;
        public bool Private;
        public bool Disabled;
        public string ItemId;
        public string ShortcutKey;

    }
}
