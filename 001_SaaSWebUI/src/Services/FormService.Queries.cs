/*
 * Private FormService helpers that build the data-layer queries behind child-record lists,
 * parent-link lookups, type-ahead previews and link-field metadata lookups. getChildObjectQuery
 * produces a query with no connection that joins a parent record to its children.
 * GetTablesContentFilteredBySavedSearch runs that query once per child table, opening a connection
 * for each, turns the records into rows through ProcessQueryRecord and cuts long strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.RestAPI.Helpers;

namespace SaaS.WebUI.Services
{
   public partial class FormService
   {
      /// <summary>
      /// The returned query has no connection, so the caller must assign one before enumerating it.
      /// Each field is added to the child table once, with duplicates that differ only in case
      /// dropped. Rows are limited to children of parentRecId through the relationTag join.
      /// </summary>
      private ObjectQuery getChildObjectQuery(string parentTableRef, string parentRecId, string relationTag, string childTableRef, List<string> fieldNames)
      {
         var query = new ObjectQuery(SessionContext, false);
         var parentTable = query.AddTable(parentTableRef);
         query.AddRelatedTable(null, childTableRef, parentTable, relationTag, QueryJoinKind.Inner);
         foreach (var fieldName in fieldNames.Distinct(StringComparer.OrdinalIgnoreCase))
         {
            query.AddField(childTableRef, fieldName, null);
         }
         query.AddWhere(r => r.of[parentTable, "RecId"] == parentRecId, false);
         return query;
      }

      private List<Dictionary<string, object>> GetTablesContentFilteredBySavedSearch(string parentTableRef, string parentRecId, Dictionary<string, List<string>> tablesWithFields, string relationTag, Dictionary<string, Dictionary<string, int>> fieldsLengthRestrictions, Dictionary<string, List<string>> relationShips, Dictionary<string, string> savedSearches)
      {
         // Checks the session before any query is built.
         base.SessionAssert();

         var result = new List<Dictionary<string, object>>();
         if (tablesWithFields == null)
            return result;

         foreach (var table in tablesWithFields)
         {
            var query = getChildObjectQuery(parentTableRef, parentRecId, relationTag, table.Key, table.Value);
            Dictionary<string, int> restrictions = null;
            if (fieldsLengthRestrictions != null)
               fieldsLengthRestrictions.TryGetValue(table.Key, out restrictions);

            // The using disposes the connection once each table's rows are read, so every table
            // gets its own connection.
            using (query.Connection = new Connection(SessionContext))
               foreach (Record r in query)
               {
                  // No expression fields or extra joined tables are passed, so each row holds only
                  // what the child query selected.
                  var row = ProcessQueryRecord(table, Enumerable.Empty<ExpressionField>(), Enumerable.Empty<KeyValuePair<string, ObjectTable>>(), r);
                  if (restrictions != null)
                  {
                     foreach (var restriction in restrictions)
                     {
                        // Only strings longer than a positive limit are cut: a limit of 5 turns
                        // "Closed by user" into "Close".
                        if (row.TryGetValue(restriction.Key, out var value) && value is string text && restriction.Value > 0 && text.Length > restriction.Value)
                           row[restriction.Key] = text.Substring(0, restriction.Value);
                     }
                  }
                  result.Add(row);
               }
         }

         return result;
      }

      /// <summary>
      /// The two out fields are the handles through which the caller reads ParentLink_RecID and
      /// ParentLink_Category after running the query. The query selects the single record objectId
      /// of objectType and has no connection set.
      /// </summary>
      private ObjectQuery CreateGetObjectParentLinkInfoQuery(string objectId, string objectType, out ObjectField colRecId, out ObjectField parentTableRef)
      {
         var query = new ObjectQuery(SessionContext, false);
         var table = query.AddTable(objectType);
         colRecId = query.AddField(objectType, "ParentLink_RecID", null);
         parentTableRef = query.AddField(objectType, "ParentLink_Category", null);
         query.AddWhere(r => r.of[table, "RecId"] == objectId, false);
         return query;
      }

      private PreviewData GetTypeAheadPreviewData(ITableMetaData tableMeta, string likeSearchField, string searchText, bool partialWordSearch, int top, bool useLikeSearch, bool sortByRelevance, IExpressionMetaData condition)
      {
         return new FullTextSearchHelper().GetTypeAheadPreviewData(SessionContext, tableMeta, likeSearchField, searchText, partialWordSearch, top, useLikeSearch, sortByRelevance, condition);
      }

      /// <summary>
      /// Returns the field itself when linkFieldName names a link field. Otherwise it returns the
      /// first link field whose LinkIdFieldRef matches the name regardless of case, so either the
      /// link field or its id field may be passed. Returns null for a missing table, an empty name
      /// or no match.
      /// </summary>
      private static IFieldMetaData GetLinkFieldMeta(string linkFieldName, ITableMetaData ownerTableMeta)
      {
         if (ownerTableMeta == null || string.IsNullOrEmpty(linkFieldName))
            return null;

         IFieldMetaData field;
         if (ownerTableMeta.Fields.TryGetValue(linkFieldName, out field) && field.Link != null)
            return field;

         return ownerTableMeta.Fields.Values.FirstOrDefault(f => f.Link != null && string.Equals(f.Link.LinkIdFieldRef, linkFieldName, StringComparison.OrdinalIgnoreCase));
      }
   }
}
