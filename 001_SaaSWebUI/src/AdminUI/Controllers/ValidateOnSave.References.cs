/*
 * Finds what still points at fields or relationships about to be removed, and which records are
 * tied through link tables or foreign keys. The metadata checks scan validation lists, saved
 * searches, forms, grids and layouts whose table matches the client table, case-insensitively.
 * Each hit is reported through the addStandardError helpers with readable names, and expression
 * properties go to CheckExpressionForRemovedFieldsAndRels. Search conditions are walked through
 * FlattenConditions so that nested subqueries count too. The record checks query through the
 * shared _connection, and CheckLinkTableReferences records its errors or warnings in _result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class ValidateOnSave
    {
        /// <summary>
        /// Used by CheckLinkTableReferences when the relationship's LinkTableName is null or empty.
        /// </summary>
        private const string DefaultLinkTable = "FusionLink";

        /// <summary>
        /// For each validation list on the table, reports every removed field used as display,
        /// store or sort column, and every removed field named in its query conditions at any
        /// depth. rmFields is dereferenced without a null check, so callers pass a set, which may
        /// be empty.
        /// </summary>
        private void CheckFieldRefsInValidationLists(ITableMetaData tbl, HashSet<string> rmFields)
        {
            foreach (var list in Meta.Readonly.GetAll<IValidationListDefinition>(_context)
                .Where(l => string.Equals(l.TableRef, tbl.TableRef, StringComparison.OrdinalIgnoreCase)))
            {
                // Unset column slots are null and are filtered out before FieldRef is read.
                foreach (var column in new[] { list.DisplayValue, list.StoreValue, list.SortField }.Where(c => c != null))
                {
                    if (!string.IsNullOrEmpty(column.FieldRef) && rmFields.Contains(column.FieldRef))
                    {
                        addStandardError4(_fieldStr, GetReadableFieldName(column.FieldRef), S._S("validation list"), list.Name);
                    }
                }

                // FlattenConditions returns nothing for a null query, so a list without conditions
                // only gets the column checks above.
                foreach (var condition in FlattenConditions(list.Query))
                {
                    if (!string.IsNullOrEmpty(condition.FieldName) && rmFields.Contains(condition.FieldName))
                    {
                        addStandardError5(_fieldStr, GetReadableFieldName(condition.FieldName), S._S("the constraint"), S._S("validation list"), list.Name);
                    }
                }
            }
        }

        /// <summary>
        /// When objectRef equals the client table, field checks look only at conditions on the
        /// table's own fields. Otherwise they look only at conditions whose RelatedObjectId is
        /// objectRef. For example, with objectRef equal to the table, a condition flagged
        /// IsRelatedObjectCondition is skipped for the field check. A null rmFls or rmRels turns
        /// off its part of the check.
        /// </summary>
        private void CheckFieldAndRelRefsInSavedSearches(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels, string objectRef)
        {
            var direct = string.Equals(objectRef, cliTable.TableRef, StringComparison.OrdinalIgnoreCase);
            foreach (var search in Meta.Readonly.GetAll<ISearchMetaData>(_context)
                .Where(s => string.Equals(s.ObjectId, cliTable.TableRef, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var condition in FlattenConditions(search.SearchConditions))
                {
                    var appliesToObject = direct
                        ? !condition.IsRelatedObjectCondition
                        : string.Equals(condition.RelatedObjectId, objectRef, StringComparison.OrdinalIgnoreCase);
                    if (appliesToObject && !string.IsNullOrEmpty(condition.FieldName) && rmFls != null && rmFls.Contains(condition.FieldName))
                    {
                        addStandardError6(_fieldStr, GetReadableFieldName(condition.FieldName), S._S("saved search"), search.Name, _boStr, cliTable.DesignerName);
                    }

                    // The relationship check runs whatever objectRef is, and it matches the
                    // condition's RelatedObjectId against the rmRels keys. The dictionary value is
                    // the name shown in the error.
                    if (rmRels != null && !string.IsNullOrEmpty(condition.RelatedObjectId) && rmRels.TryGetValue(condition.RelatedObjectId, out var relName))
                    {
                        addStandardError6(_relStr, relName, S._S("saved search"), search.Name, _boStr, cliTable.DesignerName);
                    }
                }

                // Runs once per search after all its conditions, with the search name given both
                // as the item and as the container.
                CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, search.HiddenExpression, S._S("hidden expression"), search.Name, S._S("saved search"), search.Name, cliTable.DesignerName);
            }
        }

        /// <summary>
        /// For each form on the table, reports removed fields referenced by any control, then
        /// checks four expressions per control and three style expressions on the form. A form with
        /// null Controls still gets its form-level checks.
        /// </summary>
        private void CheckFieldAndRelRefsInForms(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels)
        {
            foreach (var form in Meta.Readonly.GetAll<IFormMetaData>(_context)
                .Where(f => string.Equals(f.TableRef, cliTable.TableRef, StringComparison.OrdinalIgnoreCase)))
            {
                if (form.Controls != null)
                {
                    foreach (var control in form.Controls.Values.Where(c => c != null))
                    {
                        var controlName = GetReadableControlName(control);
                        // Collecting a control's referenced fields is skipped when no fields are
                        // being removed. The expression checks below still run so that
                        // relationships are checked.
                        if (rmFls != null && rmFls.Count > 0)
                        {
                            // A fresh set per control, filled by ReferencedFields, means a field
                            // used twice in one control is reported once for it.
                            var fields = new HashSet<string>();
                            control.ReferencedFields(fields);
                            foreach (var fld in fields.Where(rmFls.Contains))
                            {
                                addStandardError8(_fieldStr, GetReadableFieldName(fld), S._S("control"), controlName, S._S("form"), form.Name, _boStr, cliTable.DesignerName);
                            }
                        }

                        CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, control.VisibleExpression, S._S("visible expression of control"), controlName, S._S("form"), form.Name, cliTable.DesignerName);
                        CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, control.DisabledExpression, S._S("disabled expression of control"), controlName, S._S("form"), form.Name, cliTable.DesignerName);
                        CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, control.StyleExpression, S._S("style expression of control"), controlName, S._S("form"), form.Name, cliTable.DesignerName);
                        CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, control.LabelStyleExpression, S._S("label style expression of control"), controlName, S._S("form"), form.Name, cliTable.DesignerName);
                    }
                }

                CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, form.FormStyleExpression, S._S("style expression"), form.Name, S._S("form"), form.Name, cliTable.DesignerName);
                CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, form.DefaultControlStyleExpression, S._S("default control style expression"), form.Name, S._S("form"), form.Name, cliTable.DesignerName);
                CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, form.DefaultControlLabelStyleExpression, S._S("default label style expression"), form.Name, S._S("form"), form.Name, cliTable.DesignerName);
            }
        }

        /// <summary>
        /// For each grid on the table, checks every non-null column's bound field and three column
        /// expressions, then the grid's default sort field and its condition. Field checks are
        /// skipped when rmFls is null.
        /// </summary>
        private void CheckFieldAndRelRefsInGrids(ITableMetaData cliTable, HashSet<string> rmFls, Dictionary<string, string> rmRels)
        {
            foreach (var grid in Meta.Readonly.GetAll<IGridMetaData>(_context)
                .Where(g => string.Equals(g.TableRef, cliTable.TableRef, StringComparison.OrdinalIgnoreCase)))
            {
                if (grid.Columns != null)
                {
                    foreach (var column in grid.Columns.Where(c => c != null))
                    {
                        var columnName = GetReadableControlName(column);
                        // A column with no FieldRef is never reported here; its expressions are
                        // still checked.
                        if (rmFls != null && !string.IsNullOrEmpty(column.FieldRef) && rmFls.Contains(column.FieldRef))
                        {
                            addStandardError8(_fieldStr, GetReadableFieldName(column.FieldRef), S._S("column"), columnName, S._S("grid"), grid.Name, _boStr, cliTable.DesignerName);
                        }

                        CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, column.HiddenExpression, S._S("hidden expression of column"), columnName, S._S("grid"), grid.Name, cliTable.DesignerName);
                        CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, column.StyleExpression, S._S("style expression of column"), columnName, S._S("grid"), grid.Name, cliTable.DesignerName);
                        CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, column.ValueExpression, S._S("value expression of column"), columnName, S._S("grid"), grid.Name, cliTable.DesignerName);
                    }
                }

                // The default sort field is reported on its own, so a removed field that is both a
                // column and the sort field gives two errors.
                if (rmFls != null && !string.IsNullOrEmpty(grid.DefaultSortField) && rmFls.Contains(grid.DefaultSortField))
                {
                    addStandardError6(_fieldStr, GetReadableFieldName(grid.DefaultSortField), S._S("default sort of grid"), grid.Name, _boStr, cliTable.DesignerName);
                }

                CheckExpressionForRemovedFieldsAndRels(rmFls, rmRels, grid.Condition, S._S("condition"), grid.Name, S._S("grid"), grid.Name, cliTable.DesignerName);
            }
        }

        /// <summary>
        /// Checks child panels of the table's layouts for removed relationships. It returns before
        /// loading any layout when rmRels is null or empty, because only relationship hits are
        /// reported here.
        /// </summary>
        private void CheckFieldAndRelationshipRefsInLayouts(ITableMetaData cliTable, ITableMetaData childTable, HashSet<string> rmFls, HashSet<string> childFls, Dictionary<string, string> rmRels)
        {
            if (rmRels == null || rmRels.Count == 0)
            {
                return;
            }

            foreach (var layout in Meta.Readonly.GetAll<ILayoutMetaData>(_context)
                .Where(l => string.Equals(l.TableRef, cliTable.TableRef, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var formView in layout.GetFormViews().Where(v => v != null && v.ChildPanels != null))
                {
                    foreach (var panel in formView.ChildPanels.Where(p => p != null && !string.IsNullOrEmpty(p.RelationshipTag)))
                    {
                        // When childTable is given, only panels that show that table are checked;
                        // a null childTable checks every panel.
                        if (childTable != null && !string.Equals(panel.TableRef, childTable.TableRef, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // The lookup key joins the panel's TableRef and RelationshipTag with a
                        // dot. For example, TableRef X with tag Y looks up "X.Y".
                        var relKey = panel.TableRef + "." + panel.RelationshipTag;
                        if (rmRels.TryGetValue(relKey, out var relName))
                        {
                            // The panel's TableRef is used when the panel has no display name.
                            addStandardError8(_relStr, relName, S._S("child panel"), panel.DisplayName ?? panel.TableRef, S._S("layout"), layout.Name, _boStr, cliTable.DesignerName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads link rows whose source field is one of ids and returns each non-empty target id,
        /// keeping duplicates. Each such row also adds one message to _result: an error when
        /// rel.HerePreventDelete is set, a warning otherwise.
        /// </summary>
        private IList<string> CheckLinkTableReferences(TableMetaData tableMeta, TableMetaData relTableMeta, RelationshipMetaData rel, IEnumerable<string> ids)
        {
            var result = new List<string>();
            // Materialized once so that an empty input returns before any query, and so the list
            // can feed the IN condition.
            var idList = ids.ToList();
            if (idList.Count == 0)
            {
                return result;
            }

            // Called for the source and target column names it returns through its out parameters.
            MetadataUtils.IsCustomLinkRelationship(tableMeta, relTableMeta, rel.LinkTableFieldMapping, out var sourceField, out var targetField);
            var linkTable = string.IsNullOrEmpty(rel.LinkTableName) ? DefaultLinkTable : rel.LinkTableName;

            var query = new Query { Connection = _connection };
            query.AddTable(linkTable);
            query.AddFields(sourceField, targetField);
            query.AddWhere(r => SQLFunctions.In(r.tf[sourceField], idList));
            // The query is enumerated directly, so the rows are read as the loop advances.
            foreach (var row in query)
            {
                var sourceId = row.tf[sourceField].FetchString();
                var targetId = row.tf[targetField].FetchString();
                // Link rows with an empty target are skipped, so they give no message and add no
                // id.
                if (string.IsNullOrEmpty(targetId))
                {
                    continue;
                }
                result.Add(targetId);

                var message = string.Format(S._S("{0} is associated with {1}"),
                    GetSourceItemName(tableMeta.DisplayName, sourceId, false),
                    GetTargetItemName(relTableMeta.DisplayName, targetId, false));
                if (rel.HerePreventDelete)
                {
                    _result.AddSingleError(message);
                }
                else
                {
                    _result.AddSingleWarning(message);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the owner id from the foreign key of the related record, then counts rows of
        /// tableMeta whose primary key equals it. The result is 0 when there is no foreign key, no
        /// related id, no related row or an empty owner value.
        /// </summary>
        private int GetRelatedObjectCount(TableMetaData tableMeta, TableMetaData relTableMeta, RelationshipMetaData rel, string relatedRecId)
        {
            var fk = rel.ForeignKey?.FKField;
            if (string.IsNullOrEmpty(fk) || string.IsNullOrEmpty(relatedRecId))
            {
                return 0;
            }
            // An "(other)" prefix is stripped before the name is used as a column. For example,
            // "(other)OwnerId" becomes "OwnerId".
            if (fk.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
            {
                fk = fk.Substring("(other)".Length);
            }
            var pk = relTableMeta.PrimaryKeyFieldRef;

            var query = new Query { Connection = _connection };
            query.AddTable(relTableMeta.TableName);
            query.AddFields(fk);
            query.AddWhere(r => r.tf[pk] == relatedRecId);
            // Only the first related row the query yields is used.
            var ownerId = query.Select(r => r.tf[fk].FetchString()).FirstOrDefault();
            if (string.IsNullOrEmpty(ownerId))
            {
                return 0;
            }

            var ownerPk = tableMeta.PrimaryKeyFieldRef;
            var countQuery = new Query { Connection = _connection };
            countQuery.AddTable(tableMeta.TableName);
            countQuery.AddFields(ownerPk);
            countQuery.AddWhere(r => r.tf[ownerPk] == ownerId);
            // Counts by selecting matching keys and enumerating them on the client, so the query
            // holds one row per matching owner.
            return countQuery.Select(r => r.tf[ownerPk].FetchString()).Count();
        }

        /// <summary>
        /// Yields conditions depth first, each one before the conditions of its SubQuery, skipping
        /// nulls at every level. For example, [A(sub: [B]), C] yields A, B, C. As an iterator it
        /// runs only while the caller enumerates, and a null input yields nothing.
        /// </summary>
        private static IEnumerable<ISearchCondition> FlattenConditions(IEnumerable<ISearchCondition> conditions)
        {
            if (conditions == null)
            {
                yield break;
            }
            foreach (var condition in conditions.Where(c => c != null))
            {
                yield return condition;
                foreach (var sub in FlattenConditions(condition.SubQuery))
                {
                    yield return sub;
                }
            }
        }
    }
}
