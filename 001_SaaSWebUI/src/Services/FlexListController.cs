/*
 * Reads the child records linked to one parent record through the parent table's metadata
 * relationships, and returns each record as a dictionary from field name to value.
 * GetContentForList runs one read per requested child table, cuts string values to per-field
 * lengths and stamps each row with its table ref. GetAttachmentsForObjects first reads the related
 * records' RecIds, then reads the Attachment rows whose ParentLink_RecID is one of them. Both go
 * through ReadRelatedRecords, which resolves the relationship from metadata and opens its own
 * connection on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public static class FlexListController
    {
        /// <summary>
        /// Query key under which ReadRelatedRecords adds the related table; the same key is used
        /// again to read that table's fields back.
        /// </summary>
        private const string ChildKey = "child";

        /// <summary>
        /// Returns one flat list covering every table in tablesWithFields, in dictionary order.
        /// Each row carries a "TableRef" entry so callers can tell the tables apart. The list is
        /// empty when tablesWithFields is null.
        /// </summary>
        public static List<Dictionary<string, object>> GetContentForList(string parentTableRef, string parentRecId,
            Dictionary<string, List<string>> tablesWithFields, string relationTag, Dictionary<string, Dictionary<string, int>> fieldsLengthRestrictions,
            Dictionary<string, List<string>> relationShips, Dictionary<string, string> savedSearches, ISessionContext sessionContext)
        {
            var result = new List<Dictionary<string, object>>();
            if (tablesWithFields == null)
            {
                return result;
            }

            foreach (var table in tablesWithFields)
            {
                string tag = relationTag;
                List<string> tags;
                // The first tag listed for this table in relationShips takes precedence over
                // relationTag; a missing, null or empty entry falls back to relationTag.
                if (relationShips != null && relationShips.TryGetValue(table.Key, out tags) && tags != null && tags.Count > 0)
                {
                    tag = tags[0];
                }

                Dictionary<string, int> lengths = null;
                if (fieldsLengthRestrictions != null)
                {
                    fieldsLengthRestrictions.TryGetValue(table.Key, out lengths);
                }

                // A null field list reads only RecId, because ReadRelatedRecords always adds that
                // column.
                foreach (var row in ReadRelatedRecords(parentTableRef, parentRecId, table.Key, tag, table.Value ?? new List<string>(), sessionContext))
                {
                    if (lengths != null)
                    {
                        foreach (var length in lengths)
                        {
                            object value;
                            // Only string values longer than a positive limit are cut. With a
                            // limit of 10 on Subject, a 25-character subject keeps its first 10
                            // characters. Limits of 0 or less, non-string values and fields absent
                            // from the row are left alone.
                            if (row.TryGetValue(length.Key, out value) && value is string text && length.Value > 0 && text.Length > length.Value)
                            {
                                row[length.Key] = text.Substring(0, length.Value);
                            }
                        }
                    }
                    // Set after truncation, so it overwrites any field named TableRef that was
                    // read from the table.
                    row["TableRef"] = table.Key;
                    result.Add(row);
                }
            }

            return result;
        }

        /// <summary>
        /// childTableRef is null here, so the first relationship of objectType that matches
        /// relation is used, whatever its child table is.
        /// </summary>
        public static List<Dictionary<string, object>> GetAttachmentsForObjects(string objectType, string parentRecId, List<string> fields, string relation, ISessionContext sessionContext)
        {
            var relatedIds = ReadRelatedRecords(objectType, parentRecId, null, relation, new List<string> { "RecId" }, sessionContext)
                .Select(r => Convert.ToString(r["RecId"]))
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();

            var result = new List<Dictionary<string, object>>();
            if (relatedIds.Count == 0)
            {
                return result;
            }

            // The attachment columns always include RecId and ParentLink_RecID, with duplicates
            // removed regardless of case; where the caller already listed a column, its spelling
            // is kept.
            var columns = (fields ?? new List<string>()).Union(new[] { "RecId", "ParentLink_RecID" }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            using (var connection = new Connection(sessionContext))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table("Attachment", "a"));
                q.AddFields(columns.Select(c => "a." + c).ToArray());
                // A single IN filter fetches the attachments for all related ids in one query,
                // rather than one query per related record.
                q.AddWhere(r => SQLFunctions.In(r.tf["a.ParentLink_RecID"], relatedIds));
                foreach (Record r in q)
                {
                    var row = new Dictionary<string, object>();
                    foreach (var column in columns)
                    {
                        row[column] = r.tf["a." + column].GetValue();
                    }
                    result.Add(row);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns an empty list when the parent table has no metadata or relationships, or when no
        /// relationship matches. Otherwise it returns one row per joined child record, holding
        /// every requested column plus RecId.
        /// </summary>
        private static List<Dictionary<string, object>> ReadRelatedRecords(string parentTableRef, string parentRecId, string childTableRef, string relationTag,
            List<string> fields, ISessionContext sessionContext)
        {
            var rows = new List<Dictionary<string, object>>();
            var parentMeta = Meta.Readonly.Get<ITableMetaData>(parentTableRef, sessionContext);
            if (parentMeta == null || parentMeta.Relationships == null)
            {
                return rows;
            }

            // An empty relationTag or childTableRef matches any relationship. childTableRef is
            // compared as a prefix after trailing '#' characters are trimmed and a single one
            // appended, so "Task" and "Task#" both match a key such as "Task#Assignment.Rel".
            var relationship = parentMeta.Relationships.FirstOrDefault(r =>
                (string.IsNullOrEmpty(relationTag) || string.Equals(r.Value.Tag, relationTag, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(childTableRef) || r.Key.StartsWith(childTableRef.TrimEnd('#') + "#", StringComparison.OrdinalIgnoreCase)));
            // FirstOrDefault over key/value pairs yields a default pair with a null Value when
            // nothing matches.
            if (relationship.Value == null)
            {
                return rows;
            }

            // The related table ref is the key up to its first '.': "Task#Assignment.Rel" gives
            // "Task#Assignment".
            var relatedTableRef = relationship.Key.Substring(0, relationship.Key.IndexOf('.'));
            var columns = fields.Union(new[] { "RecId" }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            using (var connection = new Connection(sessionContext))
            {
                var q = new ObjectQuery(sessionContext, false) { Connection = connection };
                var parent = q.AddTable(parentTableRef);
                var child = q.AddRelatedTable(ChildKey, relatedTableRef, parent, relationship.Value.Tag, QueryJoinKind.InnerJoin);
                q.AddFields(child.TableKey, columns);
                // Limits the result to children of this one parent record, matched by its RecId.
                q.AddWhere(r => r.of[parent.TableKey, "RecId"] == (DataValue)parentRecId);
                foreach (Record r in q)
                {
                    var row = new Dictionary<string, object>();
                    foreach (var column in columns)
                    {
                        row[column] = r.of[child.TableKey, column].GetValue();
                    }
                    rows.Add(row);
                }
            }

            return rows;
        }
    }
}
