/*
 * Type-ahead search over one business object's records. The public overload forwards to a fuller
 * GetAutocompleteResultData with fixed defaults, and the internal GetTypeAheadPreviewData drops
 * the total count. The private worker picks the display fields and builds an ObjectQuery. That
 * query is filtered by a LIKE on one field or by a full-text condition, plus an extra condition.
 * The worker reads every matching row into a dictionary keyed by field name and then pages the
 * rows in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class FullTextSearchHelper
    {
        public AutocompleteResultData GetAutocompleteResultData(ISessionContext context, string tableName, string searchText, int top, bool partialWordSearch, int skip = 0)
        {
            // false, null, false and null fill the fuller overload's extra parameters; only skip
            // is passed through from the caller.
            return GetAutocompleteResultData(context, tableName, searchText, top, partialWordSearch, false, null, false, null, skip);
        }

        internal PreviewData GetTypeAheadPreviewData(ISessionContext context, ITableMetaData tableMeta, string likeSearchField, string searchText, bool partialWordSearch, int top, bool useLikeSearch, bool sortByRelevance, IExpressionMetaData condition)
        {
            // The discard drops the total match count, and skip keeps its default of 0.
            return GetTypeAheadPreviewData(context, tableMeta, likeSearchField, searchText, partialWordSearch, top, useLikeSearch, sortByRelevance, condition, out _);
        }

        /// <summary>
        /// The records of the object that match the text (full text, or LIKE on one field), with the object's search preview
        /// fields; totalRows counts every match, Records holds the page after skip of at most top.
        /// </summary>
        private PreviewData GetTypeAheadPreviewData(ISessionContext context, ITableMetaData tableMeta, string likeSearchField, string searchText, bool partialWordSearch, int top, bool useLikeSearch, bool sortByRelevance, IExpressionMetaData condition, out int totalRows, int skip = 0)
        {
            // Preview fields are used when the metadata defines at least one; otherwise the
            // default search fields are used. Any field missing from the table's field map is
            // dropped so that the indexers below cannot fail. When both lists are null, the result
            // is an empty list.
            var displayFields = (tableMeta.SearchPreviewFields != null && tableMeta.SearchPreviewFields.Count > 0 ? tableMeta.SearchPreviewFields : tableMeta.SearchDefaultFields)
                ?.Where(f => tableMeta.Fields.ContainsKey(f.FieldRef)).ToList() ?? new List<IDisplayField>();
            var previewData = new PreviewData
            {
                Fields = displayFields.Select(f => new TypedDisplayField { FieldRef = f.FieldRef, DisplayName = f.DisplayName ?? f.FieldRef, DataType = tableMeta.Fields[f.FieldRef].DataType.ToString() }).ToList()
            };

            var query = new ObjectQuery(context);
            ObjectTable table = query.AddTable(tableMeta.TableRef);
            // The primary key is always fetched, and Distinct stops it being requested twice when
            // it is also a display field.
            query.AddFields(table.TableKey, new[] { tableMeta.PrimaryKeyFieldRef }.Concat(displayFields.Select(f => f.FieldRef)).Distinct().ToArray());
            // The trimmed text is used. When it is empty and no LIKE search applies, no text
            // filter is added and only the condition limits the rows.
            string text = (searchText ?? string.Empty).Trim();
            if (useLikeSearch && !string.IsNullOrEmpty(likeSearchField))
            {
                // With partial-word search the text may appear anywhere in the field; otherwise
                // the field must start with it.
                query.AddWhereCondition(table.TableKey, likeSearchField, partialWordSearch ? FieldStringComparisonKind.Contains : FieldStringComparisonKind.StartsWith, text, false, false);
            }
            else if (text.Length > 0)
            {
                // A trailing * is added unless the text already ends in * or ). For example,
                // "print" becomes "print*", while "print*" and "(a or b)" stay as typed.
                if (partialWordSearch && !text.EndsWith("*") && !text.EndsWith(")"))
                {
                    text += "*";
                }
                SearchConditionParser.MakeFullTextQuery(text, tableMeta, context, null, query, table, true);
            }
            query.AddWhere(condition);
            if (sortByRelevance && displayFields.Count > 0)
            {
                // Sorting "by relevance" here orders by the value of the first display field.
                query.AddOrderBy(r => r.of[table.TableKey, displayFields[0].FieldRef]);
            }

            var records = new List<Dictionary<string, object>>();
            using (var connection = new Connection(context))
            {
                query.Connection = connection;
                foreach (Record r in query)
                {
                    var record = new Dictionary<string, object>();
                    record[tableMeta.PrimaryKeyFieldRef] = r.of[table.TableKey, tableMeta.PrimaryKeyFieldRef].GetValue();
                    foreach (var f in displayFields)
                    {
                        record[f.FieldRef] = r.of[table.TableKey, f.FieldRef].GetValue();
                    }
                    records.Add(record);
                }
            }
            // totalRows counts every match, before paging.
            totalRows = records.Count;
            // Paging happens after all rows are read. With 25 matches, skip 20 and top 10, Records
            // gets rows 21 to 25. A negative skip counts as 0, and a top of 0 or less keeps all
            // remaining rows.
            previewData.Records = records.Skip(Math.Max(skip, 0)).Take(top > 0 ? top : records.Count).ToList();
            return previewData;
        }
    }
}
