/*
 * Read-only Gantt chart over a table, with two parallel groups of members, one for tasks and one
 * for milestones. Each group names a table, relationship and edit form, plus start, end and
 * percent-complete field refs. It also has predecessor and successor tags, subject, label and
 * popup text, a dependency switch and an expression list. Beyond the pairs, tasks get a right
 * label and milestones an image and a sequence-order field.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IGanttChartMetaData : IReadOnlyMetaData
	{
		string GanttChartName { get; }
		string TableRef { get; }
		string DisplayName { get; }
		string Description { get; }
		bool IsBradalinOwned { get; }
		bool IsInChangeControl { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
		string TaskTableRef { get; }
		string TaskRelationship { get; }
		string TaskEditFormName { get; }
		string TaskStartDateFieldRef { get; }
		string TaskEndDateFieldRef { get; }
		string TaskPercentCompleteFieldRef { get; }
		string TaskPredecessorTag { get; }
		string TaskSuccessorTag { get; }
		string TaskSubject { get; }
		string TaskLabel { get; }
		string TaskPopupBody { get; }
		bool IsTaskDependent { get; }
		/// <summary>
		/// Exposes concrete ExpressionMetaData rather than IExpressionMetaData, unlike
		/// ICalendarMetaData.Expressions.
		/// </summary>
		IReadOnlyList<ExpressionMetaData> TaskExpressions { get; }
		string MilestoneTableRef { get; }
		string MilestoneRelationship { get; }
		string MilestoneEditFormName { get; }
		string MilestoneStartDateFieldRef { get; }
		string MilestoneEndDateFieldRef { get; }
		string MilestonePercentCompleteFieldRef { get; }
		string MilestonePredecessorTag { get; }
		string MilestoneSuccessorTag { get; }
		string MilestoneSubject { get; }
		string MilestoneLabel { get; }
		string MilestonePopupBody { get; }
		bool IsMilestoneDependent { get; }
		IReadOnlyList<ExpressionMetaData> MilestoneExpressions { get; }
		string TaskRightLabel { get; }
		string MilestoneImage { get; }
		string MilestoneSequenceOrderFieldRef { get; }
	}
}
