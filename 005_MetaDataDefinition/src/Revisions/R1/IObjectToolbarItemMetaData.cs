/*
 * Read-only toolbar item: kind, command or action id, text, tooltip and icon with their hide
 * flags, two parameters, a private flag, a shortcut key and disable and hide expressions.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IObjectToolbarItemMetaData
	{
		string ItemId { get; }
		ObjectToolbarItemKind Kind { get; }
		ObjectToolbarCommand Command { get; }
		string ActionId { get; }
		string Text { get; }
		string ToolTip { get; }
		string Icon { get; }
		bool HideText { get; }
		bool HideIcon { get; }
		bool UseCustomText { get; }
		string Parameter1 { get; }
		string Parameter2 { get; }
		bool Private { get; }
		string ShortcutKey { get; }
		IExpressionMetaData DisabledExpression { get; }
		IExpressionMetaData HiddenExpression { get; }
		/// <summary>
		/// Submenu holds items of this same interface, so menus can nest to any depth.
		/// </summary>
		IReadOnlyList<IObjectToolbarItemMetaData> Submenu { get; }
	}
}
