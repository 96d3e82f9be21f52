/*
 * Turns a list of search conditions into clauses on an ObjectQuery. The conditions are
 * HTML-decoded and split by ConditionType. Normal conditions go to AddSearchConditionWhere along
 * with the resolvers for the current, other and outer objects. Full-text conditions are reduced to
 * one include string and one exclude string, and the include string gets a trailing wildcard in
 * simple cases. Both strings are then passed to SearchConditionParser, which takes one of two
 * paths depending on the relevance-ranking feature.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.MetaData
{
    public static class ObjectQueryHelper
    {
        /// <summary>
        /// This form is for callers with no current, other or outer object data. It forwards to the
        /// full overload with those resolvers, their table refs and both action ids set to null.
        /// </summary>
        public static void AddSearchInfoToQuery(ISessionContext sessionContext, ObjectQuery gridQuery, ObjectTable gridTable, List<SearchCondition> searchConditions, string objectName, IPromptResolver promptDataResolver, bool allowPrefixSearchForNumbers = false, bool allowRankedSearch = false)
        {
            AddSearchInfoToQuery(sessionContext, gridQuery, gridTable, searchConditions, objectName, null, promptDataResolver, null, null, null, null, allowPrefixSearchForNumbers, allowRankedSearch, null, null);
        }

        public static void AddSearchInfoToQuery(ISessionContext sessionContext, ObjectQuery gridQuery, ObjectTable gridTable, List<SearchCondition> searchConditions, string objectName, IFieldResolver currentObjectData, IPromptResolver promptDataResolver, string otherObjectTableRef, IFieldResolver otherObjectData, string outerObjectTableRef, IFieldResolver outerObjectData, bool allowPrefixSearchForNumbers = false, bool allowRankedSearch = false, string compositeActionId = null, string parentActionExecutionInstanceId = null)
        {
            //Html decode the search conditions as search qualifiers are parsed as html when saving dataview
            searchConditions = SearchConditionParser.HtmlDecodeSearchConditions(searchConditions).ToList();

            // A condition whose ConditionType is neither Normal nor FullText falls into neither
            // list and adds nothing to the query.
            var regularConditions = searchConditions.Where(c => c.ConditionType == SearchConditionType.Normal)
                                            .ToList();

            var fullTextConditions = searchConditions.Where(c => c.ConditionType == SearchConditionType.FullText).ToList();

            if (regularConditions.Count > 0)
            {
                // The root table ref is used rather than the grid table's own ref. The extra
                // resolvers let conditions refer to values from related objects.
                gridQuery.AddSearchConditionWhere(gridTable.Table.GetRootTableRef(),
                                                  objectName,
                                                  currentObjectData,
                                                  regularConditions,
                                                  gridTable,
                                                  sessionContext,
                                                  otherObjectTableRef,
                                                  otherObjectData,
                                                  outerObjectTableRef,
                                                  outerObjectData,
                                                  promptDataResolver,
                                                  compositeActionId,
                                                  parentActionExecutionInstanceId);
            }

            if (fullTextConditions.Count > 0)
            {
                ITableMetaData grpTable = null;
                // For a group member table, the group base table is loaded because the full-text
                // index may be defined on the base table instead of the member.
                if (gridTable.Table.IsGroupMember())
                {
                    grpTable = Meta.Readonly.Get<ITableMetaData>(gridTable.Table.GroupBaseTableRef(), sessionContext, null);
                }

                // Full-text conditions change the query only when the table or its group base has
                // a full-text index with at least one field. Otherwise they are dropped without
                // affecting gridQuery.
                if ((gridTable.Table.FullTextSearchIndex != null && gridTable.Table.FullTextSearchIndex.Fields.Count > 0) ||
                    (grpTable != null && grpTable.FullTextSearchIndex != null && grpTable.FullTextSearchIndex.Fields.Count > 0))
                {
                    // Only the first '=' condition and the first '!=' condition count. Either
                    // value is null when no condition with that operator exists.
                    var searchWords = GetWords(fullTextConditions, "=");
                    var excludeRecordsContainingWords = GetWords(fullTextConditions, "!=");

                    // The wildcard is considered only for a single non-empty word with no exclude
                    // words, so phrases with spaces are passed through unchanged.
                    if (!string.IsNullOrEmpty(searchWords) && !searchWords.Contains(" ") && string.IsNullOrEmpty(excludeRecordsContainingWords))
                    {
                        //check for search conditions which do not end with *, ), ( or is a digit. 
                        //Do not add * when it start with digit.
                        var lastChar = searchWords[searchWords.Length - 1];
                        char? secondLastChar = null;
                        if (searchWords.Length > 1)
                        {
                            secondLastChar = searchWords[searchWords.Length - 2];
                        }

                        // Traced examples: "abc" becomes "abc*" and "a5" becomes "a5*". "5" stays
                        // "5", because a single character has no second-last character and
                        // GetValueOrDefault gives '\0', which is not a letter or digit. "-5" stays
                        // "-5". "abc*" and "(x)" are left as they are.
                        if (lastChar != '*' && lastChar != '(' && lastChar != ')' && (!char.IsDigit(lastChar) || char.IsLetterOrDigit(secondLastChar.GetValueOrDefault())))
                        {
                            //append a * at end
                            searchWords = searchWords + '*';
                        }
                    }

                    //Check for quick search else General search condition for providing the Relevance ranking feature support 
                    if (sessionContext.IsRelevanceRankingFeatureEnabled())
                    {
                        // Only this relevance-ranking path receives allowRankedSearch. The plain
                        // full-text call below ignores it.
                        SearchConditionParser.MakeFreeOrFullTextQuery(searchWords, gridTable.Table, sessionContext, excludeRecordsContainingWords, gridQuery, gridTable, allowPrefixSearchForNumbers, allowRankedSearch);
                    }
                    else
                    {
                        SearchConditionParser.MakeFullTextQuery(searchWords, gridTable.Table, sessionContext, excludeRecordsContainingWords, gridQuery, gridTable, allowPrefixSearchForNumbers);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the FieldValue of the first condition whose Condition equals conditionString
        /// exactly, or null when none matches.
        /// </summary>
        public static string GetWords(IEnumerable<SearchCondition> fullTextConditions, string conditionString)
        {
            return
                fullTextConditions.Where(sc => sc.Condition == conditionString)
                                  .Select(sc => sc.FieldValue)
                                  .FirstOrDefault();
        }
    }
}
