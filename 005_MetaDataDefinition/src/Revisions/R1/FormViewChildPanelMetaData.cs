/*
 * Describes a child panel of a form view: the related table and relationship, the grid, layout or
 * plugin it shows, tab behaviour, and visibility and search expressions. The interface members
 * return the same lists, dictionary and expressions, not copies, and any of them may be null.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FormViewChildPanelMetaData : IFormViewChildPanelMetaData
	{
		public string TableRef { get; set; }
		public string RelationshipTag { get; set; }
		public string Rel2Name { get; set; }
		public string DisplayName { get; set; }
		public string GridName { get; set; }
		public string LayoutName { get; set; }
		public string PluginName { get; set; }
		public string CssClass { get; set; }
		public bool IsTab { get; set; }
		public bool ShowTabCount { get; set; }
		public bool Closable { get; set; }
		public ExpressionMetaData InitiallyVisible { get; set; }
		public ExpressionMetaData HiddenExpression { get; set; }
		public ExpressionMetaData SearchCondition { get; set; }
		public ExpressionMetaData GridFilterCondition { get; set; }
		public Dictionary<string, string> MainForms { get; set; }
		public List<RollupRelationship> RollupRels { get; set; }
		public List<PluginParam> PluginParams { get; set; }
		public List<ObjectToolbarItemMetaData> Toolbar { get; set; }

		/// <summary>
		/// True when RelationshipTag is non-empty and ends, ignoring case, with "#" followed by
		/// TableRef. With TableRef "Task", the tag "Task#task" gives true and "Task#Note" gives
		/// false; a null TableRef makes the suffix just "#".
		/// </summary>
		public bool IsRelationshipToItself()
		{
			return !string.IsNullOrEmpty(RelationshipTag) && RelationshipTag.EndsWith("#" + TableRef, System.StringComparison.OrdinalIgnoreCase);
		}

		IExpressionMetaData IFormViewChildPanelMetaData.InitiallyVisible => InitiallyVisible;
		IExpressionMetaData IFormViewChildPanelMetaData.HiddenExpression => HiddenExpression;
		IExpressionMetaData IFormViewChildPanelMetaData.SearchCondition => SearchCondition;
		IExpressionMetaData IFormViewChildPanelMetaData.GridFilterCondition => GridFilterCondition;
		IReadOnlyDictionary<string, string> IFormViewChildPanelMetaData.MainForms => MainForms;
		IReadOnlyList<IRollupRelationship> IFormViewChildPanelMetaData.RollupRels => RollupRels;
		IReadOnlyList<IPluginParam> IFormViewChildPanelMetaData.PluginParams => PluginParams;
		IReadOnlyList<IObjectToolbarItemMetaData> IFormViewChildPanelMetaData.Toolbar => Toolbar;
	}
}
