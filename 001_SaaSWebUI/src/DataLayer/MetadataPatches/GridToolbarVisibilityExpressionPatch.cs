/*
 * Reviews the hidden and disabled expressions of toolbar items in list views and in form
 * child-panel grids. An expression that references a validated field whose validation list stores
 * a different value than it displays is rewritten, or reported with a suggested fix.
 * ProcessToolbarItems visits every layout and calls ProcessLayout, which walks the views and child
 * panels into the recursive ProcessVisibilityItems. A layout is saved only when something changed
 * and applyChanges is true. The result tuple holds the log messages in Item1 and the per-layout
 * exception texts in Item2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Expressions;
using DataLayer.Expressions.Options;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ObjectTranslation;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceCatalog.Shared.MigrationUtils;
using Action = MetaDataDefinition.Revisions.R1.Action;
using LayoutMetaData = MetaDataDefinition.Revisions.R1.LayoutMetaData;
using ObjectType = Expressions.ObjectType;

namespace DataLayer.MetadataPatches
{
	public partial class GridToolbarVisibilityExpressionPatch
	{
		public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
		{
			return ProcessToolbarItems(true, sessionContext, new SimpleLogger());
		}

		public static Tuple<List<string>, List<string>> Analyze(ISessionContext sessionContext, SimpleLogger logger)
		{
			return ProcessToolbarItems(false, sessionContext, logger);
		}

		private static Tuple<List<string>, List<string>> ProcessToolbarItems(bool applyChanges, ISessionContext sessionContext, SimpleLogger logger)
		{
			var retList = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

			// All layouts share one connection, and the try inside the loop keeps one failing
			// layout from stopping the others.
			using (var sqlConnection = new Connection(sessionContext))
			{
				foreach (var layoutMeta in Meta.Readonly.GetAllBrief<ILayoutMetaDataBrief>(sessionContext, null))
				{
					try
					{
						using (logger.PushLevel(layoutMeta.TableRef, layoutMeta.Name))
						{
							ProcessLayout(applyChanges, layoutMeta.Name, sqlConnection, sessionContext, logger);
						}
					}
					catch (Exception e)
					{
						retList.Item2.Add(e.ToString());
					}
				}
				retList.Item1.AddRange(logger.Messages);
			}

			return retList;
		}

		private static void ProcessLayout(bool applyChanges, string layoutName, IConnection connection, ISessionContext sessionContext, SimpleLogger logger)
		{
			// The writable layout is loaded by name so that the views can be edited in place and
			// saved once below.
			var layoutMeta = Meta.Writable.Get<MetaDataDefinition.Revisions.R1.LayoutMetaData>(layoutName, sessionContext);
			bool layoutModified = false;

			foreach (var view in layoutMeta.Views)
			{
				using (logger.PushLevel(view.Name))
				{
					var listView = view as MetaDataDefinition.Revisions.R1.ListViewMetaData;
					if (listView != null && listView.Toolbar != null)
					{
						bool result = ProcessVisibilityItems(applyChanges, view.Toolbar, layoutMeta.TableRef, connection, sessionContext, logger);

						layoutModified |= result;
					}

					var formView = view as MetaDataDefinition.Revisions.R1.FormViewMetaData;
					if (formView != null && formView.ChildPanels != null)
					{
						foreach (var childPanel in formView.ChildPanels)
						{
							using (logger.PushLevel(formView.Name, childPanel.DisplayName))
							{
								// Only child panels that show a grid and have a toolbar are
								// processed; the panel's own TableRef is used because its fields
								// belong to that table, not to the layout's table.
								if (!string.IsNullOrEmpty(childPanel.GridName) && childPanel.Toolbar != null)
								{
									bool result = ProcessVisibilityItems(applyChanges, childPanel.Toolbar, childPanel.TableRef, connection, sessionContext, logger);

									layoutModified |= result;
								}
							}
						}
					}
				}
			}
			if (layoutModified)
			{
				if (applyChanges)
				{
					Meta.Writable.Update<MetaDataDefinition.Revisions.R1.LayoutMetaData>(layoutMeta, sessionContext, connection);
				}
				else
				{
					logger.Log("Layout '{0}' needs to be modified.", layoutMeta.Name);
				}
			}
		}

		private static bool ProcessVisibilityItems(bool applyChanges, IList<ObjectToolbarItemMetaData> menu, string tableRef,
			IConnection connection, ISessionContext sessionContext, SimpleLogger logger)
		{
			bool modified = false;

			// Each entry's hidden and disabled expressions are handled on their own; a non-null
			// result means a replacement was produced, and it is assigned only in apply mode.
			foreach (var entry in menu)
			{
				ExpressionMetaData res;
				using (logger.PushLevel("HiddenExpression"))
				{
					res = ProcessItemExpression(applyChanges, entry, entry.HiddenExpression, tableRef, connection, sessionContext, logger);
					if (res != null)
					{
						if (applyChanges)
						{
							entry.HiddenExpression = res;
						}
						modified = true;
					}
				}
				using (logger.PushLevel("DisabledExpression"))
				{
					res = ProcessItemExpression(applyChanges, entry, entry.DisabledExpression, tableRef, connection, sessionContext, logger);
					if (res != null)
					{
						if (applyChanges)
						{
							entry.DisabledExpression = res;
						}
						modified = true;
					}
				}
				// Submenus are handled by recursion against the same table, so nested items of any
				// depth are covered.
				if (entry.Submenu != null)
				{
					using (logger.PushLevel(entry.Text, "Submenu"))
					{
						bool result = ProcessVisibilityItems(applyChanges, entry.Submenu, tableRef, connection, sessionContext, logger);
						modified |= result;
					}
				}
			}
			return modified;
		}

		/// <summary>
		/// Returns a replacement expression, or null when nothing applies. The loop stops at the
		/// first validated field ref whose list has differing store and display field refs and
		/// returns whatever ModifyExpressionToUseStoredValue gives back, so later refs in the same
		/// expression are not looked at in that call.
		/// </summary>
		private static ExpressionMetaData ProcessItemExpression(bool applyChanges, IObjectToolbarItemMetaData item, ExpressionMetaData expression, string tableRef,
			IConnection connection, ISessionContext sessionContext, SimpleLogger logger)
		{
			if (expression != null)
			{
				var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);

				foreach (var fieldRef in expression.FieldRefs)
				{
					// Refs starting with "[" are related-field specifiers; they are only logged
					// and never rewritten.
					if (!fieldRef.StartsWith("["))
					{
						IValidatedFieldMetaData vfMeta;
						if (tableMeta.ValidatedFields.TryGetValue(fieldRef, out vfMeta))
						{
							var listDef = Meta.Readonly.Get<IValidationListDefinition>(vfMeta.ValidatorRef, sessionContext, connection);
							if (listDef != null)
							{
								if (!string.Equals(listDef.StoreValue.FieldRef, listDef.DisplayValue.FieldRef))
								{
									// Only modify expressions where the StoreValue is different from DisplayValue.
									// If they are the same it doesn't make sense to take another field as the store value.

									using (logger.PushLevel(ExpressionPrinter.ExpressionToString(expression, sessionContext, null, 80, null)))
									{
										var newExpression = ModifyExpressionToUseStoredValue(applyChanges, expression, fieldRef, listDef, connection, sessionContext, logger);
										// In analysis mode the suggested expression is printed,
										// but because applyChanges is false the caller leaves the
										// stored expression untouched.
										if (newExpression != null && !applyChanges)
										{
											logger.Messages.Add("Suggested fix:");
											logger.Messages.Add(ExpressionPrinter.ExpressionToString(newExpression, sessionContext, null, 80, null));
										}
										return newExpression;
									}
								}
							}
							else
							{
								logger.Log("Validation list not found for {0}", fieldRef);
							}
						}
					}
					else
					{
						logger.Log("Related field specifiers are not supported for auto-fix");
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Lists each field node whose index matches the given ref, compared ignoring case, paired
		/// with its innermost parent. That parent is null for a node at the root, because
		/// LastOrDefault of an empty parent list is null. FindIndex yields -1 when no ref matches.
		/// </summary>
		private static IEnumerable<KeyValuePair<IFieldNode, IExpressionNode>>
			FindValidatedFieldParentNode(ExpressionMetaData expression, string fieldRef)
		{
			int fieldIndex = expression.FieldRefs.FindIndex(f => string.Equals(f, fieldRef, StringComparison.OrdinalIgnoreCase));

			var retValue = new List<KeyValuePair<IFieldNode, IExpressionNode>>();
			ExpressionUtils.TraverseWithParents(expression.Tree, new List<IExpressionNode>(), (n, parents) =>
			{
				if (n.Kind == ExpressionMetaData.NodeKind.Field)
				{
					var fieldNode = (IFieldNode)n;
					if (fieldNode.FieldIndex == fieldIndex)
					{
						retValue.Add(new KeyValuePair<IFieldNode, IExpressionNode>(fieldNode, parents.LastOrDefault()));
					}
				}
				return true;
			}
			);
			return retValue;
		}
	}
}
