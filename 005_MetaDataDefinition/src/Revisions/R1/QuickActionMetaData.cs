/*
 * Base quick-action definition, mapped by its MetaDataType attribute to a table keyed by Id. It
 * carries identity, table, group, type, role scopes, disable and hide expressions, confirmation,
 * permissions and revision stamps, and some properties declare DBField column types. Subclasses in
 * this namespace add settings per action kind, and GetRuntimeTypeByActionType finds them from the
 * ActionType string. Clone delegates to CloneToWritable.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_quick_actions", "Id")]
	public class QuickActionMetaData : IMetaData, IQuickActionMetaData, IPermission
	{
		[MetaDataDefinition.Attributes.Id]
		public string Id { get; set; }
		[MetaDataDefinition.Attributes.DBField(DataType = DBDataType.NVarChar)]
		public string Name { get; set; }
		public string Description { get; set; }
		[MetaDataDefinition.Attributes.DBField(DataType = DBDataType.NVarChar)]
		public string TableRef { get; set; }
		[MetaDataDefinition.Attributes.DBField(DataType = DBDataType.NVarChar)]
		public string GroupName { get; set; }
		public string OwnerId { get; set; }
		[MetaDataDefinition.Attributes.DBField(DataType = DBDataType.NVarChar)]
		public string ActionType { get; set; }
		public List<string> RoleScopes { get; set; }
		public string DiagramDef { get; set; }
		public ExpressionMetaData DisabledExpression { get; set; }
		public ExpressionMetaData HiddenExpression { get; set; }
		[MetaDataDefinition.Attributes.DBField(DataType = DBDataType.Bool)]
		public bool IsDisabled { get; set; }
		[MetaDataDefinition.Attributes.DBField(DataType = DBDataType.Bool)]
		public bool IsInternal { get; set; }
		public bool ExecConfirm { get; set; }
		[MetaDataDefinition.Attributes.DBField(DataType = DBDataType.NVarChar)]
		public string ExecConfirmMsg { get; set; }
		public bool ShouldSave { get; set; }
		/// <summary>
		/// Null means no permissions set, and PermissionsExtensions.IsCreatable treats null as not
		/// creatable.
		/// </summary>
		public Permissions? Permissions { get; set; }
		public string CreatedBy { get; set; }
		public DateTime? CreatedDateTime { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		IReadOnlyList<string> IQuickActionMetaData.RoleScopes => RoleScopes;
		IExpressionMetaData IQuickActionMetaData.DisabledExpression => DisabledExpression;
		IExpressionMetaData IQuickActionMetaData.HiddenExpression => HiddenExpression;

		/// <summary>
		/// Holds the same text as the MetaDataType attribute's table name, but as a separate
		/// literal, so the two change independently.
		/// </summary>
		public const string TableName = "Frs_def_quick_actions";

		public object Clone()
		{
			return CloneToWritable();
		}

		/// <summary>
		/// Writes this object to JSON and reads it back as GetType(), so a subclass such as
		/// NotificationActionMetaData returns as that subclass rather than the base.
		/// </summary>
		public QuickActionMetaData CloneToWritable()
		{
			// a deep copy: what shows or runs an action sets its parts (field values, parameters), which the cached definition would share
			return (QuickActionMetaData)JsonReadWrite.JsonObject.JsonToObject(GetType(), JsonReadWrite.JsonObject.ObjectToJson(this));
		}

		/// <summary>
		/// Checks Name first so the second message can quote it; for example, Name "Close" with a
		/// blank ActionType throws "Quick action 'Close' has no action type.". Whitespace-only
		/// values fail just like null. Because the method is virtual, an override replaces these
		/// checks unless it calls base.
		/// </summary>
		public virtual void Validate()
		{
			if (string.IsNullOrWhiteSpace(Name))
				throw new ArgumentException("Quick action name is required.");
			if (string.IsNullOrWhiteSpace(ActionType))
				throw new ArgumentException(string.Format("Quick action '{0}' has no action type.", Name));
		}

		public static Type GetRuntimeTypeByActionType(QuickActionType actionType)
		{
			return GetRuntimeTypeByActionType(actionType.ToString());
		}

		/// <summary>
		/// Builds "&lt;namespace&gt;.&lt;actionType&gt;ActionMetaData" and looks it up in this
		/// assembly, ignoring case and without throwing. For example, "notification" finds
		/// NotificationActionMetaData, while a null, empty or unmatched type falls back to
		/// QuickActionMetaData.
		/// </summary>
		public static Type GetRuntimeTypeByActionType(string actionType)
		{
			if (string.IsNullOrEmpty(actionType))
				return typeof(QuickActionMetaData);

			var typeName = typeof(QuickActionMetaData).Namespace + "." + actionType + "ActionMetaData";
			return typeof(QuickActionMetaData).Assembly.GetType(typeName, false, true) ?? typeof(QuickActionMetaData);
		}
	}
}
