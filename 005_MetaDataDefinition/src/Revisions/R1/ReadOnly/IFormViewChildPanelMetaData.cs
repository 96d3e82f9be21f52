/*
 * Read-only panel inside a form view that shows records of a related table. It names the
 * relationship, a grid, layout or plugin with parameters, and CSS and tab options. It also holds
 * expressions for visibility, search and grid filtering, main forms keyed by string, rollup
 * relationships and its own toolbar tree.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFormViewChildPanelMetaData
	{
		string TableRef { get; }
		string RelationshipTag { get; }
		string Rel2Name { get; }
		string DisplayName { get; }
		string GridName { get; }
		string LayoutName { get; }
		string PluginName { get; }
		string CssClass { get; }
		bool IsTab { get; }
		bool ShowTabCount { get; }
		bool Closable { get; }
		IExpressionMetaData InitiallyVisible { get; }
		IExpressionMetaData HiddenExpression { get; }
		IExpressionMetaData SearchCondition { get; }
		IExpressionMetaData GridFilterCondition { get; }
		IReadOnlyDictionary<string, string> MainForms { get; }
		IReadOnlyList<IRollupRelationship> RollupRels { get; }
		IReadOnlyList<IPluginParam> PluginParams { get; }
		IReadOnlyList<IObjectToolbarItemMetaData> Toolbar { get; }
		bool IsRelationshipToItself();
	}
}
