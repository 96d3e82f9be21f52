/*
 * Scans every table's auto-fill rules and adds a ":language" qualifier to field references that
 * reach into the linked or validated "other" object when the target field is localizable. Both
 * public entry points call ProcessAutoFillOtherFields, which walks each table's rule metadata,
 * resolves the table behind each trigger field, and traverses each auto-fill expression tree. When
 * applyChanges is false nothing is written and only log messages are produced. The returned tuple
 * holds the logger messages in Item1 and the exception texts, one per failed table, in Item2.
 */
using System;
using System.Collections.Generic;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceCatalog.Shared.MigrationUtils;

namespace DataLayer.MetadataPatches
{
    using FieldType = global::MetaDataDefinition.Revisions.R1.FieldType;

	public class AutoFillOtherObjectFieldPatch
	{
		#region Public methods

		public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
		{
			// The logger is created here and never handed back to the caller, so its messages
			// reach the caller only through Item1 of the result.
			return ProcessAutoFillOtherFields(true, sessionContext, new SimpleLogger());
		}

		public static Tuple<List<string>, List<string>> Analyze(ISessionContext sessionContext, SimpleLogger logger)
		{
			return ProcessAutoFillOtherFields(false, sessionContext, logger);
		}

		#endregion

		#region Private methods

		private static Tuple<List<string>, List<string>> ProcessAutoFillOtherFields(bool applyChanges, ISessionContext sessionContext, SimpleLogger logger)
		{
			// Item1 collects log messages and Item2 collects the full text of exceptions, one for
			// each table that failed.
			var retList = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

			// One connection is opened for the whole scan and shared by every metadata read and
			// update below.
			using (var sqlConnection = new Connection(sessionContext))
			{
				foreach (ITableMetaDataBrief tableMeta in Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(sessionContext, null))
				{
					// The try sits inside the loop, so an exception in one table is recorded and
					// the scan moves on to the next table.
					try
					{
						using (logger.PushLevel(tableMeta.TableRef, "AutoFill"))
						{
							ProcessRuleMeta(applyChanges, tableMeta.TableRef, sqlConnection, sessionContext, logger);
						}
					}
					catch (Exception e)
					{
						retList.Item2.Add(e.ToString());
					}
				}
				// Messages are copied once, after all tables are done, so they cover every table.
				retList.Item1.AddRange(logger.Messages);
			}

			return retList;
		}

		private static void ProcessRuleMeta(bool applyChanges, string ruleTableRef, IConnection connection, ISessionContext sessionContext, SimpleLogger logger)
		{
			// The writable copy is loaded because it is the object that gets mutated in place and
			// saved back at the end.
			var writableTableMeta = Meta.Writable.Get<RuleMetaData>(ruleTableRef, sessionContext);
			if (writableTableMeta == null || writableTableMeta.AutoFill == null)
			{
				return;
			}

			bool modified = false;
			if (writableTableMeta.AutoFill != null)
			{
				// The read-only table metadata supplies the field and validation definitions that
				// are used to resolve trigger fields and target fields.
				var tableMeta = Meta.Readonly.Get<ITableMetaData>(writableTableMeta.TableRef, sessionContext, connection);
				if (tableMeta == null)
				{
					return;
				}

				// AutoFill maps each trigger field name to a dictionary of target field names and
				// their rules.
				foreach (KeyValuePair<string, Dictionary<string, AutoFillRule>> pair in writableTableMeta.AutoFill)
				{
					string triggerFieldName = pair.Key;
					// The other table is resolved before the log level is pushed, so a trigger
					// with no resolvable table is skipped inside its own log scope.
					var otherTableMeta = GetOtherTableMeta(connection, sessionContext, tableMeta, triggerFieldName);
					using (logger.PushLevel(pair.Key))
					{
						if (otherTableMeta == null)
						{
							continue;
						}

						foreach (var valuePair in pair.Value)
						{
							string fieldName = valuePair.Key;

							IFieldMetaData fieldMeta;
							// Target fields that are no longer defined on the table are skipped.
							if (!tableMeta.Fields.TryGetValue(fieldName, out fieldMeta))
							{
								continue;
							}
							if (fieldMeta.IsValidatedField())
							{
								// Probably no point in localizing values coming from a database link or validation list, since the original values will be displayed.

								// More importantly, editing these fields using grid editor, the :language qualifier added to the custom expression is not supported
								continue;
							}

							AutoFillRule rule = valuePair.Value;

							// The printed expression, capped at 80, labels the log scope so each
							// message can be traced to its rule.
							using (logger.PushLevel(ExpressionPrinter.ExpressionToString(rule.AutoFillExpression, sessionContext, null, 80, null)))
							{
								bool exprModified = ProcessAutoFillExpressionOtherField(applyChanges, rule.AutoFillExpression, otherTableMeta, connection, sessionContext, logger);

								// The flag is or-ed so that any one changed expression marks the
								// whole rule set for saving.
								modified |= exprModified;
							}
						}
					}
				}
			}
			// The rule metadata is saved at most once per table, after every trigger and target
			// field has been processed.
			if (modified)
			{
				if (applyChanges)
				{
					Meta.Writable.Update<RuleMetaData>(writableTableMeta, sessionContext, connection);
				}
				else
				{
					logger.Log("Rules for '{0}' need to be modified.", writableTableMeta.TableRef);
				}
			}
		}

		/// <summary>
		/// Returns the table behind a trigger field: the table of its validation list if it is
		/// validated, or the linked table if it is a link field. It returns null when neither case
		/// applies or the lookup fails.
		/// </summary>
		private static ITableMetaData GetOtherTableMeta(IConnection connection, ISessionContext sessionContext, ITableMetaData tableMeta, string triggerFieldName)
		{
			string selectedTableRef = null;
			IFieldMetaData fieldMeta;
			if (tableMeta.Fields.TryGetValue(triggerFieldName, out fieldMeta))
			{
				// A complex field is replaced by the field named by ComplexFieldName(); the
				// indexer throws if that field is missing, and the per-table catch in
				// ProcessAutoFillOtherFields records the error.
				if ((fieldMeta.FieldType & FieldType.ComplexField) == FieldType.ComplexField)
				{
					fieldMeta = tableMeta.Fields[fieldMeta.ComplexFieldName()];
				}
				if (fieldMeta.IsValidatedField())
				{
					IValidatedFieldMetaData validatedField;
					if (tableMeta.ValidatedFields.TryGetValue(fieldMeta.FieldName, out validatedField))
					{
						if (!string.IsNullOrEmpty(validatedField.ValidatorRef))
						{
							var listDefinition = Meta.Readonly.Get<IValidationListDefinition>(validatedField.ValidatorRef, sessionContext, connection);
							if (listDefinition != null)
							{
								selectedTableRef = listDefinition.TableRef;
							}
						}
					}
				}
				else if (fieldMeta.IsLinkField())
				{
					if (fieldMeta.Link != null)
					{
						selectedTableRef = fieldMeta.Link.LinkTableRef;
					}
				}
			}

			ITableMetaData otherTableMeta = null;
			if (!string.IsNullOrEmpty(selectedTableRef))
			{
				otherTableMeta = Meta.Readonly.Get<ITableMetaData>(selectedTableRef, sessionContext, connection);
			}

			return otherTableMeta;
		}

		/// <summary>
		/// Visits every node of the expression tree and, for field nodes that select through an
		/// Other relationship onto a localizable field, adds a ":language" qualifier to the
		/// selection node, or only logs it in analysis mode. The expression is changed in place,
		/// and the return value tells whether any reference needed the qualifier.
		/// </summary>
		private static bool ProcessAutoFillExpressionOtherField(bool applyChanges, ExpressionMetaData expression, ITableMetaData otherTableMeta, IConnection connection, ISessionContext sessionContext, SimpleLogger logger)
		{
			bool modified = false;

			ExpressionUtils.Traverse(expression.Tree, node =>
			{
				var fieldNode = node as ExpressionMetaData.FieldNode;
				if (fieldNode == null)
				{
					return; // not a field reference
				}

				var selectionNode = GetSelectionNode(fieldNode, expression.FieldRefs);

				if (selectionNode == null)
				{
					return;
				}

				var relationshipNode = selectionNode.Container as ExpressionMetaData.RelationshipNode;
				if (relationshipNode == null || relationshipNode.RelationshipKind != ExpressionMetaData.RelationshipKind.Other)
				{
					return;
				}

				string origFullFieldName = selectionNode.Selector;
				string fullFieldName = origFullFieldName;
				// An empty selector means the selection node carries no field name, so the name is
				// taken from FieldRefs at the node's index and its this-record form is kept for
				// messages.
				if(string.IsNullOrEmpty(origFullFieldName) && fieldNode.FieldIndex < expression.FieldRefs.Count)
				{
					fullFieldName = expression.FieldRefs[fieldNode.FieldIndex];
					origFullFieldName = FieldRefOrigin.ToThisRecord(fullFieldName);
				}
				ITableMetaData finalTable;
				string finalFieldName;
				// The field name may point through further related references, so it is resolved
				// to the table and field it finally lands on.
				GetFinalFieldMeta(otherTableMeta, connection, sessionContext, fullFieldName, out finalTable, out finalFieldName);

				IFieldMetaData finalFieldMeta;
				if (!finalTable.Fields.TryGetValue(finalFieldName, out finalFieldMeta))
				{
					return;
				}

				// In analysis mode, non-string targets are dropped here; in apply mode they still
				// go on to the localizability check.
				if (!DBDataTypeConversion.IsStringType(finalFieldMeta.DataType) && !applyChanges)
				{
					return; // localization only applies to string types so don't bother reporting things in analysis
				}

				if (!IsLocalizable(finalFieldMeta, finalTable, connection, sessionContext))
				{
					return;
				}

				// A null qualifier list is replaced by an empty one so that the count test below
				// treats it as missing the qualifier.
				if(selectionNode.Qualifiers == null)
				{
					selectionNode.Qualifiers = new List<ExpressionMetaData.QualifierNode>();
				}
				if (selectionNode.Qualifiers.Count == 0)
				{
					if (applyChanges)
					{
						selectionNode.Qualifiers.Add(new ExpressionMetaData.QualifierNode { QualifierName = "language" });
						// The reference comparison finds selection nodes built by GetSelectionNode
						// for bare refs such as "Link:Id". Those nodes are attached to the field
						// node with the resolved field name as selector, so the added qualifier is
						// kept in the tree.
						if ((object)fieldNode.Details != (object)selectionNode)
						{
							selectionNode.Selector = finalFieldName;
							fieldNode.Details = selectionNode;
						}
					}
					else
					{
						logger.Log("Missing :language qualifier for field '{0}'.", fullFieldName);
					}

					modified = true;
				}
				else
				{
					// already has some qualifiers which is unexpected in this scenario
					if (selectionNode.Qualifiers.Count > 1 || !string.Equals(selectionNode.Qualifiers[0].QualifierName, "language"))
					{
						logger.Log("Field {0} with index {1} has already qualifiers configured. Could not substitute :language automatically.", origFullFieldName, fieldNode.FieldIndex.ToString());
					}
				}
			});

			return modified;
		}

		/// <summary>
		/// Starts from the other table and the given name and repeatedly follows
		/// RelatedFieldReference.Parse hops until parsing fails or the next table cannot be read.
		/// For example, a ref that parses to table T with next ref "F" continues the loop on T and
		/// "F". On an exception, the last pair resolved so far is kept.
		/// </summary>
		private static void GetFinalFieldMeta(ITableMetaData otherTableMeta, IConnection connection, ISessionContext sessionContext, string fullFieldName, out ITableMetaData finalTable, out string finalFieldName)
		{
			finalTable = otherTableMeta;
			finalFieldName = fullFieldName;

			// analyze if referenced field is something else
			try
			{
				RelatedFieldReference relatedFieldReference;
				while (RelatedFieldReference.Parse(finalTable, finalFieldName, out relatedFieldReference, sessionContext))
				{
					var nextTable = Meta.Readonly.Get<ITableMetaData>(relatedFieldReference.TableRef, sessionContext, connection);
					if (nextTable == null)
					{
						// we might not have access to that object and all its translations
						break;
					}
					finalTable = nextTable;
					finalFieldName = relatedFieldReference.NextFieldRef;
				}
			}
			catch (Exception)
			{
				// it's ok, we don't care, just leave as is
			}
		}

		/// <summary>
		/// The table parameter receives the resolved final table. A field that is not itself
		/// localizable still counts as localizable when its validation list's display field is
		/// localizable or is itself validated.
		/// </summary>
		private static bool IsLocalizable(IFieldMetaData fieldMeta, ITableMetaData otherTableMeta, IConnection connection, ISessionContext sessionContext)
		{
			bool retValue = fieldMeta.IsLocalizable;

			if(!retValue && fieldMeta.IsValidatedField() && otherTableMeta.ValidatedFields.ContainsKey(fieldMeta.FieldName))
			{
				IValidatedFieldMetaData vfMeta = otherTableMeta.ValidatedFields[fieldMeta.FieldName];
				if (!string.IsNullOrEmpty(vfMeta.ValidatorRef))
				{
					var listDefinition = Meta.Readonly.Get<IValidationListDefinition>(vfMeta.ValidatorRef, sessionContext, connection);
					if (listDefinition != null)
					{
						var validationTable = Meta.Readonly.Get<ITableMetaData>(listDefinition.TableRef, sessionContext, connection);
						IFieldMetaData fm;
						// The display value's field ref is turned into its this-record form before
						// it is looked up among the validation table's fields.
						if (validationTable != null && validationTable.Fields.TryGetValue(FieldRefOrigin.ToThisRecord(listDefinition.DisplayValue.FieldRef), out fm))
						{
							// If the field is localizable, it doesn't need a :language qualifier,
							// because during the grid loading source values are replaced with the localized strings.
							// A validated display field is treated as localizable as well.
							retValue = fm.IsLocalizable || fm.IsValidatedField();
						}
					}
				}
			}

			return retValue;
		}

		/// <summary>
		/// Falls back to a synthetic selection node with an Other relationship when the parser
		/// yields none but the indexed field ref names an other-object field. This lets such refs
		/// go through the same qualifier logic as explicit selections.
		/// </summary>
		private static ExpressionMetaData.SelectionNode GetSelectionNode(ExpressionMetaData.FieldNode fieldNode, List<string> fieldRefs)
		{
			var selectionNode = ExpressionParser2.GetSelectionNode(fieldNode, fieldRefs) as ExpressionMetaData.SelectionNode;
			if (selectionNode == null && fieldNode.FieldIndex < fieldRefs.Count && FieldRefOrigin.IsOtherObjectField(fieldRefs[fieldNode.FieldIndex]))
			{
				// selection node could be missing in patterns like "Link:Id" because it's the equivalent of the "Link" expression field ref.
				// making it automatically substitutable
				selectionNode = new ExpressionMetaData.SelectionNode
				{
					Container = new ExpressionMetaData.RelationshipNode { RelationshipKind = ExpressionMetaData.RelationshipKind.Other },
					Selector = FieldRefOrigin.ToThisRecord(fieldRefs[fieldNode.FieldIndex])
				};
			}
			return selectionNode;
		}

		#endregion

	}
}
