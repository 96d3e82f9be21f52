/*
 * Rewrites a grid toolbar visibility expression so that where a validated field is compared for
 * equality or inequality with a text literal, the literal holds the validation list's stored value
 * in place of its display value. Each candidate comparison is checked, looked up and logged on its
 * own, and a skipped one leaves the rest to be processed.
 */
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.MetadataPatches
{
	public partial class GridToolbarVisibilityExpressionPatch
	{
		/// <summary>
		/// Works on a clone, so the caller's expression is untouched; null means nothing needs
		/// changing. applyChanges only picks the log wording.
		/// </summary>
		private static ExpressionMetaData ModifyExpressionToUseStoredValue(bool applyChanges, ExpressionMetaData expression, string fieldRef,
			IValidationListDefinition listDef, IConnection connection, ISessionContext sessionContext, SimpleLogger logger)
		{
			var modified = (ExpressionMetaData)expression.Clone();
			bool changed = false;

			foreach (var pair in FindValidatedFieldParentNode(modified, fieldRef))
			{
				var comparison = pair.Value as ExpressionMetaData.BinaryNode;
				if (comparison == null ||
					(comparison.Op != ExpressionMetaData.BinaryOp.Equals && comparison.Op != ExpressionMetaData.BinaryOp.NotEquals))
				{
					logger.Log("Field {0} is not compared for equality; not modified.", fieldRef);
					continue;
				}

				// The literal is the side that is not the field node, so Field = 'x' and 'x' =
				// Field are both handled.
				var literal = (ReferenceEquals(comparison.Left, pair.Key) ? comparison.Right : comparison.Left) as ExpressionMetaData.LiteralNode;
				var displayValue = literal?.Value as string;
				if (displayValue == null)
				{
					logger.Log("Field {0} is not compared with a text literal; not modified.", fieldRef);
					continue;
				}

				var storedValue = GetStoredValue(listDef, displayValue, connection, sessionContext);
				if (storedValue == null)
				{
					logger.Log("Value '{0}' is not found in validation list '{1}'.", displayValue, listDef.Name);
					continue;
				}

				if (storedValue != displayValue)
				{
					literal.Value = storedValue;
					changed = true;
					logger.Log(applyChanges ? "Value '{0}' replaced with stored value '{1}'." : "Value '{0}' should be replaced with stored value '{1}'.", displayValue, storedValue);
				}
			}

			return changed ? modified : null;
		}

		/// <summary>
		/// Returns the stored value of the first list row whose display value equals the text, or
		/// null when none matches.
		/// </summary>
		private static string GetStoredValue(IValidationListDefinition listDef, string displayValue, IConnection connection, ISessionContext sessionContext)
		{
			var query = new ObjectQuery(sessionContext, false) { Connection = connection };
			var listTable = query.AddTable(listDef.TableRef);
			var storeField = listDef.StoreValue.FieldRef;
			var displayField = listDef.DisplayValue.FieldRef;
			query.AddField(listTable.TableKey, storeField);
			query.AddField(listTable.TableKey, displayField);
			query.AddWhere(r => r.of[listTable, displayField] == displayValue);

			return query.Select(r => r.of[listTable, storeField].FetchString()).FirstOrDefault();
		}
	}
}
