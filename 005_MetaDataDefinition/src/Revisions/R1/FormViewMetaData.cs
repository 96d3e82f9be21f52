/*
 * View of kind Form for one table: its main form, child panels, next/previous navigation, cost,
 * smart-fill, classification and transaction options, and CSS class names for the layout, main
 * form and tab control.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FormViewMetaData : ViewMetaData, IFormViewMetaData
	{
		public string TableRef { get; set; }
		public string MainFormName { get; set; }
		public string SavedFormViewName { get; set; }
		public List<FormViewChildPanelMetaData> ChildPanels { get; set; }
		public bool EnableNextPrev { get; set; }
		public bool AuditObjectViews { get; set; }
		public string ObjectMatchingName { get; set; }
		public bool EnableCost { get; set; }
		public string CostDef { get; set; }
		public string TransactionsSummaryDef { get; set; }
		public bool EnableSmartFill { get; set; }
		public bool EnableTicketClassification { get; set; }
		public string TicketClassificationConfigDef { get; set; }
		public bool ShowTransactions { get; set; }
		public string LayoutCssClass { get; set; }
		public string MainFormCssClass { get; set; }
		public string TabControlCssClass { get; set; }

		IReadOnlyList<IFormViewChildPanelMetaData> IFormViewMetaData.ChildPanels => ChildPanels;

		/// <summary>
		/// Sets the inherited Type to Form, so a new instance starts as a form view;
		/// IFormViewMetaData.ChildPanels returns this same list.
		/// </summary>
		public FormViewMetaData()
		{
			Type = LayoutViewType.Form;
		}
	}
}
