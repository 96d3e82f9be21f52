/*
 * Editable definition of a Gantt chart bound to a table, with two parallel groups of settings, one
 * for tasks and one for milestones, each naming a table, relationship, edit form, date, percent
 * and tag fields, label texts and an expression list. The one object serves as the writable record
 * and, through explicit interface members, as the read-only IGanttChartMetaData and the short
 * IGanttChartMetaDataBrief. Id is only an alias of GanttChartName, so setting either changes both.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	/// <summary>
	/// The attribute's second argument names GanttChartName, the same property that Id reads and
	/// writes.
	/// </summary>
	[MetaDataType("Frs_def_ganttchart", "GanttChartName")]
	public class GanttChartMetaData : IMetaData, IGanttChartMetaData, IGanttChartMetaDataBrief
	{
		/// <summary>
		/// GanttChartName is marked as the identifier and as an NVarChar database field; TableRef
		/// is the only other property here with a DBField attribute.
		/// </summary>
		[Id, DBField(DataType = DBDataType.NVarChar)]
		public string GanttChartName { get; set; }
		[DBField(DataType = DBDataType.NVarChar)]
		public string TableRef { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public bool IsBradalinOwned { get; set; }
		public bool IsInChangeControl { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public string TaskTableRef { get; set; }
		public string TaskRelationship { get; set; }
		public string TaskEditFormName { get; set; }
		public string TaskStartDateFieldRef { get; set; }
		public string TaskEndDateFieldRef { get; set; }
		public string TaskPercentCompleteFieldRef { get; set; }
		public string TaskPredecessorTag { get; set; }
		public string TaskSuccessorTag { get; set; }
		public string TaskSubject { get; set; }
		public string TaskLabel { get; set; }
		public string TaskPopupBody { get; set; }
		public bool IsTaskDependent { get; set; }
		/// <summary>
		/// Both expression lists start empty, not null, so on a new instance the read-only views
		/// below return an empty list.
		/// </summary>
		public List<ExpressionMetaData> TaskExpressions { get; set; } = new List<ExpressionMetaData>();
		public string MilestoneTableRef { get; set; }
		public string MilestoneRelationship { get; set; }
		public string MilestoneEditFormName { get; set; }
		public string MilestoneStartDateFieldRef { get; set; }
		public string MilestoneEndDateFieldRef { get; set; }
		public string MilestonePercentCompleteFieldRef { get; set; }
		public string MilestonePredecessorTag { get; set; }
		public string MilestoneSuccessorTag { get; set; }
		public string MilestoneSubject { get; set; }
		public string MilestoneLabel { get; set; }
		public string MilestonePopupBody { get; set; }
		public bool IsMilestoneDependent { get; set; }
		public List<ExpressionMetaData> MilestoneExpressions { get; set; } = new List<ExpressionMetaData>();
		public string TaskRightLabel { get; set; }
		public string MilestoneImage { get; set; }
		public string MilestoneSequenceOrderFieldRef { get; set; }
		/// <summary>
		/// Id has no backing value of its own; it forwards to GanttChartName.
		/// </summary>
		public string Id
		{
			get { return GanttChartName; }
			set { GanttChartName = value; }
		}
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		/// <summary>
		/// The short view calls it Name, but it is the same value as Id and GanttChartName.
		/// </summary>
		string IGanttChartMetaDataBrief.Name => GanttChartName;
		/// <summary>
		/// The List itself is handed out as IReadOnlyList, not a copy, so a holder of the interface
		/// sees later changes made through the class.
		/// </summary>
		IReadOnlyList<ExpressionMetaData> IGanttChartMetaData.TaskExpressions => TaskExpressions;
		IReadOnlyList<ExpressionMetaData> IGanttChartMetaData.MilestoneExpressions => MilestoneExpressions;

		/// <summary>
		/// MemberwiseClone is shallow: the clone shares both expression lists and their items with
		/// the original, so adding to one clone's list changes the other's.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
