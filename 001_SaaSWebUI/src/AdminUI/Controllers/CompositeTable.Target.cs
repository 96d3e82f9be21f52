/*
 * Prepares a CompositeTable for saving a client-edited table definition. Target metadata is loaded
 * first, including the group base for subtypes. PreApplyChanges then uses it for conflict checks,
 * validation and warnings, reporting problems through the sync result instead of throwing.
 * Relationship checks require a field named on an exactly-one side to be unique, but only when the
 * EnforceUniquenessForRelationshipFields app setting is true.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using SyncResult = DataLayer.DbMaintenance.DBMaintain.SyncResult;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
	public partial class CompositeTable
	{
		private const string OtherFieldPrefix = "(other)";

		/// <summary>
		/// Read from configuration once and cached. A missing or unparsable value counts as false.
		/// </summary>
		private static bool EnforceUniquenessForRelationshipFields
		{
			get
			{
				if (!enforceUniquenessForRelationshipFields.HasValue)
				{
					bool value;
					enforceUniquenessForRelationshipFields = bool.TryParse(ConfigurationManager.AppSettings["EnforceUniquenessForRelationshipFields"], out value) && value;
				}
				return enforceUniquenessForRelationshipFields.Value;
			}
		}

		public void PreApplyChanges(TableMetaData cliTable,
				   Dictionary<string, string> newConds,
				   Dictionary<string, string> newRel2Conds,
				   List<FieldMetaData> newFields,
				   DateTime lastModified,
				   DateTime baseModified,
				   Dictionary<string, string> convFields,
				   SyncResult result,
				   DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod syncIndexMethod = DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.None)
		{
			// Any exception below is caught at the end and added to the result as an error, using
			// its message.
			result.Ok = true;
			try
			{
				InitializeTargetMetadata(cliTable);
				if (_sourceInfo.Source == ChangeLogger.AdminUi)
				{
					// For changes from the admin UI, the client's timestamps must equal the stored
					// ones. A new table with no stored copy skips the first check.
					if (_lastModifiedDateTime.HasValue && LastModifiedDate != lastModified)
					{
						result.AddError(S._S("Data conflict - the data was modified outside of your session."));
						return;
					}
					if (IsGroupSubtype && GroupLastModifiedDate != baseModified)
					{
						result.AddError(S._S("Data conflict - the data (group object) was modified outside of your session."));
						return;
					}
				}

				try
				{
					// Extra fields are added only for validation and removed in the finally block,
					// so cliTable keeps its original fields even if validation throws.
					newFields?.ForEach(f => cliTable.Fields.Add(f.FieldName, f));
					BusinessObjectValidator.Validate(cliTable, _context, _connection);
				}
				finally
				{
					newFields?.ForEach(f => cliTable.Fields.Remove(f.FieldName));
				}

				// When no stored table exists, the target is cliTable itself and there is nothing
				// to compare.
				if (!ReferenceEquals(_targetTableMeta, cliTable))
				{
					foreach (var field in cliTable.Fields)
					{
						// Warns when a stored text-like field becomes HTML and at least one record
						// holds data in it. One warning is added per such field.
						if (_targetTableMeta.Fields.TryGetValue(field.Key, out var storedField)
							&& IsTextToHtmlChange(storedField.DataType, field.Value.DataType)
							&& HasNonNullRecordData(field.Key))
						{
							result.AddWarning(S._S(TEXT_TO_HTML_WARNING));
						}
					}
				}
			}
			catch (Exception ex)
			{
				result.AddError(ex.Message);
			}
		}

		/// <summary>
		/// Judges by enum names: the old name must contain "text" or "string" but not "html", and
		/// the new name must contain "html". So a type named Text changing to one named Html gives
		/// true, and Html to Html gives false.
		/// </summary>
		private static bool IsTextToHtmlChange(DBDataType oldType, DBDataType newType)
		{
			var oldName = oldType.ToString();
			var newName = newType.ToString();
			return oldName.IndexOf("html", StringComparison.OrdinalIgnoreCase) < 0
				&& (oldName.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0 || oldName.IndexOf("string", StringComparison.OrdinalIgnoreCase) >= 0)
				&& newName.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Prefers the writable stored copy of the table and falls back to cliTable, keeping the
		/// stored timestamp only when a stored copy exists. The base fields are reset on each call
		/// so a previous run leaves nothing behind. For a group subtype, stored or edited, the base
		/// is looked up in the registry and then among tables being saved. If it is not found,
		/// including when the base ref is empty, the method throws.
		/// </summary>
		private void InitializeTargetMetadata(TableMetaData cliTable)
		{
			_targetTableRef = cliTable.TableRef;
			var stored = DataLayer.Meta.Writable.Get<TableMetaData>(cliTable.TableRef, _context, _connection);
			_targetTableMeta = stored ?? cliTable;
			_lastModifiedDateTime = stored != null ? stored.LastModified : (DateTime?)null;

			_baseTableRef = null;
			_baseTableMeta = null;
			_baseTableMetaLastModifiedDateTime = null;
			if (_targetTableMeta.ObjectType == ObjectType.GroupSubtype || cliTable.ObjectType == ObjectType.GroupSubtype)
			{
				_baseTableRef = cliTable.GroupBaseTableRef();
				if (!string.IsNullOrEmpty(_baseTableRef))
				{
					_baseTableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(_baseTableRef, _context, _connection)
						?? FindTableForSaveFromAdditionalData(_context, _baseTableRef);
					_baseTableMetaLastModifiedDateTime = _baseTableMeta?.LastModified;
				}
				if (_baseTableMeta == null)
				{
					throw new CompositeTableException(S._E("Group base object of {0} was not found.", cliTable.DisplayName));
				}
			}
		}

		private void ValidateRelationships1CardinalityAndUniqueFields(TableMetaData cliTable)
		{
			if (!EnforceUniquenessForRelationshipFields)
			{
				return;
			}
			foreach (var rel in cliTable.Relationships)
			{
				var fieldRef = GetRelationship1CardinalityField(rel.Value);
				if (string.IsNullOrEmpty(fieldRef))
				{
					continue;
				}
				ITableMetaData table = cliTable;
				// The key text before the first '.' names the other table, so "Customer.Incident"
				// gives "Customer". A key without a dot is used whole.
				if (fieldRef.StartsWith(OtherFieldPrefix, StringComparison.OrdinalIgnoreCase))
				{
					var dot = rel.Key.IndexOf(".", StringComparison.Ordinal);
					var otherTableRef = dot > 0 ? rel.Key.Substring(0, dot) : rel.Key;
					table = DataLayer.Meta.Readonly.Get<ITableMetaData>(otherTableRef, _context, _connection)
						?? FindTableForSaveFromAdditionalData(_context, otherTableRef);
					if (table == null)
					{
						continue;
					}
				}
				string fieldName;
				// The first non-unique field throws, ending the loop.
				if (!IsUniqueField(fieldRef.Trim(), table, out fieldName))
				{
					throw new CompositeTableException(S._E("Relationship {0} definition error. Field {1}.{2} must be defined as unique field in table {3}.",
						rel.Value.DesignerName, table.DesignerName, fieldName, table.DisplayName));
				}
			}
		}

		/// <summary>
		/// Picks the field on an exactly-one end. It returns the primary-key field when this side
		/// is exactly one, otherwise the foreign-key field when the other side is; when both are,
		/// PKField wins. With no foreign key, or no exactly-one side with a field, it returns null.
		/// </summary>
		internal static string GetRelationship1CardinalityField(IRelationshipMetaData relationship)
		{
			if (relationship.ForeignKey == null)
			{
				return null;
			}
			if (relationship.HereCardinality == RelationshipCardinality.ExactlyOne && !string.IsNullOrEmpty(relationship.ForeignKey.PKField))
			{
				return relationship.ForeignKey.PKField;
			}
			if (relationship.ThereCardinality == RelationshipCardinality.ExactlyOne && !string.IsNullOrEmpty(relationship.ForeignKey.FKField))
			{
				return relationship.ForeignKey.FKField;
			}
			return null;
		}

		/// <summary>
		/// Forwards to the overload without validateIsBaseMd, passing the remaining arguments
		/// unchanged.
		/// </summary>
		public static void FindRelationshipsDifference(
			ITableMetaData cliTable,
			ITableMetaData targetTableMeta,
			ITableMetaData baseTableMeta,
			List<string> upRels,
			List<string> rmRels,
			List<string> newRels,
			bool validateIsBaseMd,
			bool isReleaseToolContext = true)
		{
			FindRelationshipsDifference(cliTable, targetTableMeta, baseTableMeta, upRels, rmRels, newRels, isReleaseToolContext);
		}
	}
}
