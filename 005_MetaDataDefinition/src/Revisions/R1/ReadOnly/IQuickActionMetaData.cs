/*
 * Read-only view of a quick action: its table, group, owner and action type, the roles it is
 * scoped to, a diagram definition, expressions that disable or hide it, a confirmation prompt,
 * permissions, and creation and change details.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IQuickActionMetaData : IQuickActionMetaDataBrief, IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		string TableRef { get; }
		string GroupName { get; }
		string OwnerId { get; }
		string ActionType { get; }
		IReadOnlyList<string> RoleScopes { get; }
		string DiagramDef { get; }
		IExpressionMetaData DisabledExpression { get; }
		IExpressionMetaData HiddenExpression { get; }
		bool IsDisabled { get; }
		bool IsInternal { get; }
		bool ExecConfirm { get; }
		string ExecConfirmMsg { get; }
		Permissions? Permissions { get; }
		string CreatedBy { get; }
		DateTime? CreatedDateTime { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
		/// <summary>
		/// Returns the concrete writable QuickActionMetaData type, not object as the Clone methods
		/// on the other read-only views here do.
		/// </summary>
		QuickActionMetaData CloneToWritable();
	}
}
