/*
 * Read-only form view for a table: its main form, child panels, navigation and audit switches,
 * cost, smart-fill and ticket-classification switches with their definition strings, transaction
 * display, and CSS classes for layout, main form and tabs.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFormViewMetaData : IViewMetaData
	{
		string TableRef { get; }
		string MainFormName { get; }
		string SavedFormViewName { get; }
		IReadOnlyList<IFormViewChildPanelMetaData> ChildPanels { get; }
		bool EnableNextPrev { get; }
		bool AuditObjectViews { get; }
		string ObjectMatchingName { get; }
		bool EnableCost { get; }
		string CostDef { get; }
		string TransactionsSummaryDef { get; }
		bool EnableSmartFill { get; }
		bool EnableTicketClassification { get; }
		string TicketClassificationConfigDef { get; }
		bool ShowTransactions { get; }
		string LayoutCssClass { get; }
		string MainFormCssClass { get; }
		string TabControlCssClass { get; }
	}
}
