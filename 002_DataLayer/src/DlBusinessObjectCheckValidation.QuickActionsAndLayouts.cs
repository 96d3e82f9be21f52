/*
 * Validates a business object's metadata by checking that field references in its quick actions,
 * and child panels in its form-view layouts, resolve against existing tables, fields and
 * relationships. CheckObjectQuickActions reads quick-action rows whose ObjectId is the object's
 * TableRef, turns each into a runtime action definition, collects its expressions and hands each
 * one to CheckExpression. CheckExpression resolves every field reference through
 * CheckTableFieldExists, which returns null on success or a text naming the first failure.
 * CheckObjectLayouts reads the object's layout rows and compares each child panel's table and
 * relationship tag with the keys from GetAllChildObjectsRelationships. Every check gathers its
 * findings as MessageLog entries in a list; an empty list means nothing was found.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Text;
using Metadata = MetaDataDefinition.Revisions.R1;
namespace DataLayer
{
	public partial class DlBusinessObjectCheckValidation : IValidator
	{
		/// <summary>
		/// Returns one message for each quick action that cannot be loaded, plus one message for
		/// each field reference in its expressions that does not resolve.
		/// </summary>
		private List<MessageLog> CheckObjectQuickActions(ISessionContext context, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaData)
		{
			// The same TableRef filters the quick actions and is stamped as BORef on every message
			// produced below.
			string boRef = ((MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief)tableMetaData).TableRef;
			List<MessageLog> returnValue = new List<MessageLog>();
			
			// Load quick actions which have this business object as the parent
			using (Query dl = new Query())
			{
				dl.AddTable(new QuerySyntax.Table("Bradalin_def_quick_actions", "t"));
				dl.AddWhere(r => r.tf["ObjectId"] == boRef);
				dl.AddFields("t.Id", "t.Name");

				// The connection is scoped to the enumeration of matching quick-action rows and is
				// disposed once the loop ends.
				using (dl.Connection = new Connection(context))
				{
					foreach (Record rec in dl)
					{
						// Initialize data
						List<MetaDataDefinition.Revisions.R1.ExpressionMetaData> expressionMetaDataList = new List<MetaDataDefinition.Revisions.R1.ExpressionMetaData>();
						SaaS.ComponentConfigDefinition.SystemActionDef actionDef = null;
						try
						{
							// Load the the quick action and take the action definition
							MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData quickActionMetaData = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(rec.tf["t.Id"].GetDBValue().ToString(), context);
							// Any exception while loading the metadata or building the runtime
							// definition becomes a CheckObjectQuickActionsDeserialize message
							// carrying the id, the name and the exception text.
							actionDef = SaaS.ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(quickActionMetaData?.CloneToWritable());
						}
						catch (Exception ex)
						{
							MessageLog dlValidationMessage = new MessageLog()
							{
								BORef = boRef,
								BatchMode = BatchModeEnum.MetaData,
								MetadataType = MetaDataTypeEnum.QuickAction,
								MetadataSubType = MetadataSubTypeEnum.Relationships,
								TableName = "Bradalin_def_quick_actions",
								TableIdValue = rec.tf["t.Id"].GetString(),
								ExceptionMessageEnum = MessageEnum.CheckObjectQuickActionsDeserialize,
								ReplacementValues = new MessageParameters()
							 {
								 { "0", rec.tf["t.Id"] },
								 { "1", rec.tf["t.Name"] },
								 {"2", ex.Message}
							 }
							};
							returnValue.Add(dlValidationMessage);
							// actionDef cannot be used after a failure, so the row is skipped
							// rather than aborting the whole check.
							continue;
						}

						// Collect all expression metadata from this action definition
						string fullActionRef = boRef;
						// fullActionRef starts as the object's TableRef and is passed by ref, so
						// the call may replace it with another table reference; the expressions
						// are then checked against that table.
						actionDef.CollectionOfExpressionList(out expressionMetaDataList, ref fullActionRef, _converterContext ?? context);
						if (expressionMetaDataList != null)
						{
							// If the call sets fullActionRef to null, no table is loaded and the
							// expressions are checked against null metadata.
							MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaDataRelated = (fullActionRef != null ? Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(fullActionRef, context) : null);
							foreach (MetaDataDefinition.Revisions.R1.ExpressionMetaData em in expressionMetaDataList)
							{
								// This is only a template: CheckExpression clones it and replaces
								// ReplacementValues with the field reference and the reason, so
								// the action name set here never reaches a returned message.
								MessageLog queriesMessageLog = new MessageLog()
								{
									BORef = boRef,
									BatchMode = BatchModeEnum.MetaData,
									MetadataType = MetaDataTypeEnum.QuickAction,
									MetadataSubType = MetadataSubTypeEnum.Relationships,
									TableName = "Bradalin_def_quick_actions",
									TableIdValue = rec.tf["t.Id"].GetString(),
									ExceptionMessageEnum = MessageEnum.CheckObjectQuickActionsDeserialize,
									ReplacementValues = new MessageParameters()
									{
										{ "0", (actionDef.ActionDef != null ? actionDef.ActionDef.Name : string.Empty) }
									}
								};
								// _converterContext is used when it is set; otherwise the session
								// context is used. This choice recurs in the metadata lookups
								// below.
								returnValue.AddRange(CheckExpression(tableMetaDataRelated, em, queriesMessageLog, null, _converterContext ?? context));
							}
						}
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Returns an empty list for a null expression; otherwise it returns one cloned message per
		/// unresolved field reference. Each clone keeps the template's other properties.
		/// </summary>
		private List<MessageLog> CheckExpression(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaData, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData expressionMetaData, MessageLog MessageLog, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData relatedTableMetaData, ISessionContext context)
		{
			List<MessageLog> returnValue = new List<MessageLog>();
			if (expressionMetaData != null)
			{
				foreach (string fieldRef in expressionMetaData.FieldRefs)
				{
					MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaDataExpression = tableMetaData;
					string fieldRefExpression = fieldRef;
					// The "(other)" prefix is matched case-insensitively and is seven characters
					// long. For example, "(other)Name" is checked as "Name" against
					// relatedTableMetaData instead of tableMetaData.
					if (fieldRefExpression.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
					{
						fieldRefExpression = fieldRefExpression.Substring(7);
						tableMetaDataExpression = relatedTableMetaData;
						// Without a related table, an "(other)" reference cannot be checked, so it
						// is reported directly.
						if (tableMetaDataExpression == null)
						{
							MessageLog message = MessageLog.Clone();
							message.ReplacementValues = new MessageParameters { {"0", fieldRef}, { "1", "Related table metadata is null" } };
							returnValue.Add(message);
							continue;
						}
					}
					string message1 = CheckTableFieldExists(tableMetaDataExpression, fieldRefExpression, false, context);
					if (!string.IsNullOrEmpty(message1))
					{
						MessageLog message = MessageLog.Clone();
						// Parameter "0" keeps the original reference, including any "(other)"
						// prefix, so the message shows what the expression actually contains.
						message.ReplacementValues = new MessageParameters { { "0", fieldRef }, { "1", message1 } };
						returnValue.Add(message);
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// This check verifies child-panels in form view-layouts are dependent on relationships which 
		/// exist for the current business object.
		/// </summary>
		private static List<MessageLog> CheckObjectLayouts(ISessionContext context, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaData)
		{
			// Because the method is static, it uses only the session context and not
			// _converterContext. Relationship keys have the form "TableRef.RelationshipTag".
			List<MessageLog> returnValue = new List<MessageLog>();

			//Collection of all relationship keys relevant to the tableMetaData parameter
			
			List<string> allChildObjectRels = GetAllChildObjectsRelationships(tableMetaData, context);
			using (Query dl = new Query())
			{
				dl.AddTables("Bradalin_def_businessobjectlayouts");
				dl.AddFields("Name");

				dl.AddWhere(r => r.tf["TableRef"] == tableMetaData.TableRef);

				using (dl.Connection = new Connection(context))
				{
					foreach (Record rec in dl)
					{
						// The layout name is both the key for loading the layout metadata and the
						// TableIdValue reported on any message.
						string layoutName = rec.tf["Name"].FetchString();

						// iterate the form views contained in this layout
						foreach (MetaDataDefinition.Revisions.R1.ReadOnly.IFormViewMetaData formView in Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ILayoutMetaData>(layoutName, context).Views.Where(t => t is MetaDataDefinition.Revisions.R1.ReadOnly.IFormViewMetaData).Cast<MetaDataDefinition.Revisions.R1.ReadOnly.IFormViewMetaData>())
						{

							// iterate each child-panel found in the current form-view
							foreach (MetaDataDefinition.Revisions.R1.ReadOnly.IFormViewChildPanelMetaData childPanel in formView.ChildPanels)
							{
								//Skip childPanels that uses RollupRel
								var rollupRels = childPanel.RollupRels;
								// Panels that use rollup relationships are not tied to a single
								// relationship tag, so they are left out of this check.
								if (rollupRels != null && rollupRels.Count > 0)
								{
									continue;
								}

								//backwardCompatibility for potential missed relationship with targetTableRef
								string targetTableRef = null;
								if (!string.IsNullOrEmpty(childPanel.TableRef))
								{
									// Keeps the TableRef up to and including the first '#'. For
									// example, "Account#Sales" gives "Account#". Without a '#',
									// IndexOf returns -1 and the result is the empty string.
									targetTableRef = childPanel.TableRef.Substring(0, childPanel.TableRef.IndexOf('#') + 1);
								}

								// A panel is reported only when neither the full key nor the
								// prefix key is known. A panel with an empty TableRef leaves
								// targetTableRef null and is never reported.
								if (!allChildObjectRels.Contains($"{childPanel.TableRef}.{childPanel.RelationshipTag}")
									&& targetTableRef != null
									&& !allChildObjectRels.Contains($"{targetTableRef}.{childPanel.RelationshipTag}"))
								{
									MessageLog dlValidationMessage = new MessageLog()
									{
										BORef = ((MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief)tableMetaData).TableRef,
										BatchMode = BatchModeEnum.MetaData,
										MetadataType = MetaDataTypeEnum.Layout,
										MetadataSubType = MetadataSubTypeEnum.Relationships,
										TableName = "Bradalin_def_businessobjectlayouts",
										TableIdValue = layoutName,
										JsonIdValue = formView.Name,
										ExceptionMessageEnum = MessageEnum.ChildPanelUsesMissedRelationship,
										ReplacementValues = new MessageParameters
											{
												{ "tableRef", ((MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief)tableMetaData).TableRef },
												{ "relTableRef", childPanel.TableRef },
												{ "layoutName", layoutName },
												{ "viewName", formView.Name },
												{ "panelName", childPanel.DisplayName },
												{ "tagName", childPanel.RelationshipTag }
											}
									};
									returnValue.Add(dlValidationMessage);
								}
							}
						}
					}
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Check that a field exists in a table metadata
		/// </summary>
		/// <param name="isForeignKey">When true, verify that the field is genuinely a link field; that is, its field type is Link or ValidateId</param>
		/// <param name="tableMetaDataOther">When isForeignKey is true, verify this table is the referenced table in the link field</param>
		private string CheckTableFieldExists(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaData, string field, bool checkCardinality, ISessionContext context, bool isForeignKey = false, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaDataOther = null)
		{
			// Handles three forms of field: "[link:X]F", resolved through link field X; "[Rel]F",
			// resolved through a relationship key; and a plain field name, checked in
			// tableMetaData itself.
			MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData neededTableMetaData = tableMetaData;
			string newField = field;
			if (field.StartsWith("[link:", StringComparison.OrdinalIgnoreCase))
			{
				int linkTermnatorIndex = field.IndexOf("]", StringComparison.OrdinalIgnoreCase);
				// For "[link:Owner]Name", ']' is at index 11, so linkFieldName is Substring(6, 5)
				// = "Owner" and newField is "Name".
				string linkFieldName = field.Substring(6, linkTermnatorIndex - 6);
				newField = field.Substring(linkTermnatorIndex + 1);

				tableMetaData.Fields.TryGetValue(linkFieldName, out MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData linkFieldMeta);
				if (linkFieldMeta == null)
				{
					return $"Link field {linkFieldName} not found in table {tableMetaData.DisplayName}";
				}

				MetaDataDefinition.Revisions.R1.ReadOnly.ILinkMetaData linkDefinition = linkFieldMeta.Link;
				if (linkDefinition == null)
				{
					return $"No link definition for field {linkFieldName} in table {tableMetaData.DisplayName}";
				}

				// The field after the bracket must exist in the table the link points to, not in
				// the starting table.
				MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData relatedTableMetaData = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(linkDefinition.LinkTableRef, _converterContext ?? context);
				if (relatedTableMetaData == null)
				{
					return $"Link field {linkFieldName}, linked table {linkDefinition.LinkTableRef} not found";
				}
				neededTableMetaData = relatedTableMetaData;
			}
			else if (field.StartsWith("[", System.StringComparison.OrdinalIgnoreCase))
			{
				//Relationship pattern
				//"<relaKey1><.tf|.f|.rf|.srf><[><relaKey2><.tf|.f|.rf|.srf>],<fieldName1><,fieldName2,....>"

				//Parse out what we need for this method
				//Relationship in the "Tag" form to be needed to put into the dedicated Relationship TableMetaData object
				int ind = field.IndexOf("]", System.StringComparison.OrdinalIgnoreCase);
				// For "[Rel]Name", ind is 4, so relationshipName is "Rel" and relatedTableField is
				// "Name". The related table comes from the relationship key, not from the
				// relationship metadata.
				string relationshipName = field.Substring(1, ind - 1);
				string relatedTableRef = TableExtension.TableRefFromRelationshipKey(field.Substring(1, ind - 1));
				string relatedTableField = field.Substring(ind + 1);

				// Check that the related table exists in the subject business object
				neededTableMetaData = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(relatedTableRef, _converterContext ?? context);
				if (neededTableMetaData == null)
				{
					return $"Field {field}, related table {relatedTableRef} not found";
				}

				// Check that the relationship name exists and that it has the correct cardinality
				if (checkCardinality)
				{
					// The relationship is looked up on the starting table, before tableMetaData is
					// reassigned below. Only a Many-to-Many relationship is rejected.
					tableMetaData.Relationships.TryGetValue(relationshipName, out MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData relationship);
					if (relationship == null)
					{
						return $"Field {field}, relationship not found";
					}

					if (relationship.HereCardinality == MetaDataDefinition.Revisions.R1.RelationshipCardinality.Many && relationship.ThereCardinality == MetaDataDefinition.Revisions.R1.RelationshipCardinality.Many)
					{
						return $"Field {field}, relationship should have cardinality N:1 or 1:1";
					}
				}

				// Check that the field exists in the related table
				tableMetaData = neededTableMetaData;
				if (relatedTableField.StartsWith("[", StringComparison.OrdinalIgnoreCase))
				{
					return CheckTableFieldExists(tableMetaData, relatedTableField, checkCardinality, context, isForeignKey, tableMetaDataOther);
				}
				else
				{
					newField = relatedTableField;
				}
			}

			// A foreign-key field must be a link id field, a validated id field, or exactly
			// "AuditHistoryUpdatedRecId" (case-sensitive). If the field is absent, this block is
			// passed over and the existence check below reports it.
			if (isForeignKey)
			{
				neededTableMetaData.Fields.TryGetValue(newField, out MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData foreignKeyField);
				if (foreignKeyField != null)
				{
					if (!foreignKeyField.IsLinkIdField() && !foreignKeyField.IsValidatedIdField() &&
						!foreignKeyField.FieldName.Equals("AuditHistoryUpdatedRecId", StringComparison.InvariantCulture))
					{
						return $"The field type is {foreignKeyField.FieldType.ToString()}";
					}
					if (foreignKeyField.IsLinkIdField())
					{
						// When both a link target and tableMetaDataOther are given, the linked
						// table must be of the same type as tableMetaDataOther, as judged by
						// TableExtension.IsSameType.
						if (!string.IsNullOrEmpty(foreignKeyField.Link?.LinkTableRef) && tableMetaDataOther != null)
						{
							MetaDataDefinition.Revisions.R1.TableMetaData linkTable = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(foreignKeyField.Link.LinkTableRef, context);
							if (!TableExtension.IsSameType(linkTable, tableMetaDataOther))
							{
								return $"Invalid link field bound with attribute LinkTableRef='{linkTable.TableRef}' to related table '{tableMetaDataOther.TableRef}'";
							}
						}
					}
				}
			}

			// newField has had any link or relationship prefix removed, and neededTableMetaData is
			// the table that prefix resolved to.
			if (!neededTableMetaData.Fields.ContainsKey(newField))
			{
				return "Field not found";
			}

			// No message indicates no error
			return null;
		}
	}
}
