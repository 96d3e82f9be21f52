/*
 * One toolbar entry. It holds its kind, a command or action id, text, tooltip and icon with
 * switches to hide them, custom-text and private flags, two free parameters, a shortcut key, and
 * expressions that disable or hide it. Submenu nests entries of the same type, so a toolbar forms
 * a tree. The read-only interface returns these same expression objects and the same Submenu list
 * retyped, not copies.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ObjectToolbarItemMetaData : IObjectToolbarItemMetaData
	{
		public string ItemId { get; set; }
		public ObjectToolbarItemKind Kind { get; set; }
		public ObjectToolbarCommand Command { get; set; }
		public string ActionId { get; set; }
		public string Text { get; set; }
		public string ToolTip { get; set; }
		public string Icon { get; set; }
		public bool HideText { get; set; }
		public bool HideIcon { get; set; }
		public bool UseCustomText { get; set; }
		public string Parameter1 { get; set; }
		public string Parameter2 { get; set; }
		public bool Private { get; set; }
		public string ShortcutKey { get; set; }
		public ExpressionMetaData DisabledExpression { get; set; }
		public ExpressionMetaData HiddenExpression { get; set; }
		public List<ObjectToolbarItemMetaData> Submenu { get; set; }

		IExpressionMetaData IObjectToolbarItemMetaData.DisabledExpression => DisabledExpression;
		IExpressionMetaData IObjectToolbarItemMetaData.HiddenExpression => HiddenExpression;
		IReadOnlyList<IObjectToolbarItemMetaData> IObjectToolbarItemMetaData.Submenu => Submenu;
	}
}
