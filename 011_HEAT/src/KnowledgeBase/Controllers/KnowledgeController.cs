/*
 * Serves the knowledge base from the FRS_Knowledge# table: category lists built by grouping
 * article rows, paged searches for the workspace and self-service, single-article reads, and
 * per-user feedback kept in FRS_KnowledgeFeedback. Both searches and the single read go through
 * CreateKnowledgeQuery, which adds the four article fields, routes field and text conditions, and
 * applies the sort; ReadArticle then maps each row. Each public method opens and disposes its own
 * connection, so SaveFeedback's article check, feedback lookup and write each run on a separate
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.KnowledgeBase.Models;
using HEAT.ObjectMatching.Models;
using HEAT.SelfService.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.KnowledgeBase.Controllers
{
    public static class KnowledgeController
    {
        private const string KnowledgeTableRef = "FRS_Knowledge#";
        private const string FeedbackTable = "FRS_KnowledgeFeedback";
        private const string TitleField = "Title";
        private const string DetailsField = "Details";

        /// <summary>
        /// Top-level categories come from the Category field with no parent filter, marked level
        /// "0" and not leaf.
        /// </summary>
        public static KnowledgeWorkspaceData GetKnowlegeWorkspaceData(ISessionContext sessionContext)
        {
            return new KnowledgeWorkspaceData
            {
                Categories = GetCategories(null, "Category", null, null, null, null, "0", sessionContext)
            };
        }

        /// <summary>
        /// A non-null callback may adjust the data after categories are loaded; with null the base
        /// data is returned as is.
        /// </summary>
        public static KnowledgeWorkspaceData GetSelfServiceKnowlegeWorkspaceData(ISessionContext sessionContext, Action<KnowledgeWorkspaceData> applyDefaultSearch)
        {
            var data = GetKnowlegeWorkspaceData(sessionContext);
            applyDefaultSearch?.Invoke(data);
            return data;
        }

        /// <summary>
        /// Groups article rows by one field and counts them, giving one dictionary per distinct id
        /// with id, text, count, level and leaf keys.
        /// </summary>
        public static object GetCategories(string formName, string fieldName, string parentFieldName, string parentValue, string parentValidValue, string leafCall, string level,
            ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(fieldName))
                throw new ArgumentException("The category field is required.", nameof(fieldName));
            var categories = new List<Dictionary<string, object>>();
            using (var connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext) { Connection = connection };
                var table = query.AddTable(KnowledgeTableRef);
                var key = table.TableKey;
                // A companion <field>_Valid field, when the table has one, supplies the category
                // id while the plain field supplies the shown text; e.g. for Category the query
                // also reads Category_Valid.
                var validField = fieldName + "_Valid";
                var hasValid = table.Table.Fields.ContainsKey(validField);
                query.AddField(key, fieldName);
                if (hasValid)
                    query.AddField(key, validField);
                // A parent filter compares parentValidValue with the parent's _Valid field when
                // both exist, and otherwise compares parentValue with the parent field itself.
                if (!string.IsNullOrEmpty(parentFieldName))
                {
                    var parentValidField = parentFieldName + "_Valid";
                    if (!string.IsNullOrEmpty(parentValidValue) && table.Table.Fields.ContainsKey(parentValidField))
                        query.AddWhere(r => r.of[key, parentValidField] == (DataValue)parentValidValue);
                    else
                        query.AddWhere(r => r.of[key, parentFieldName] == (DataValue)parentValue);
                }
                // Keyed by id ignoring case, so ids differing only in case merge into the first
                // one seen, which also fixes that category's text.
                var counts = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in query)
                {
                    if (r.of[key, fieldName].IsNull() || string.IsNullOrEmpty(r.of[key, fieldName].GetString()))
                        continue;
                    var name = r.of[key, fieldName].GetString();
                    // A null _Valid value falls back to the name as id; e.g. two Network rows with
                    // no valid value and one with valid value N1 give two categories, Network
                    // counted 2 and N1 counted 1.
                    var id = hasValid && !r.of[key, validField].IsNull() ? r.of[key, validField].GetString() : name;
                    Dictionary<string, object> category;
                    if (!counts.TryGetValue(id, out category))
                    {
                        // leaf is true only for the exact string "true"; level is copied as given.
                        category = new Dictionary<string, object> { { "id", id }, { "text", name }, { "count", 0 }, { "level", level }, { "leaf", leafCall == "true" } };
                        counts.Add(id, category);
                        categories.Add(category);
                    }
                    category["count"] = (int)category["count"] + 1;
                }
            }
            // The declared type is object but the value is a List of dictionaries sorted by text
            // ignoring case, which the cast in GetSubCategories relies on.
            return categories.OrderBy(c => (string)c["text"], StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static object GetFRSKnowledgeFileds(ISessionContext sessionContext)
        {
            return ObjectMatching.Controllers.SearchController.GetSearchableFields(KnowledgeTableRef, sessionContext);
        }

        public static List<TreeNode> GetSubCategories(string categoryId, ISessionContext sessionContext)
        {
            // categoryId is passed as both the plain and the _Valid parent value, so it matches
            // whichever parent field GetCategories filters on; entries are marked level "1" and
            // leaf.
            var categories = (List<Dictionary<string, object>>)GetCategories(null, "SubCategory", "Category", categoryId, categoryId, "true", "1", sessionContext);
            // Each subcategory becomes a literal tree node whose fetch mappings pair
            // SubCategory_Valid with the id and SubCategory with the text.
            return categories.Select(c => (TreeNode)new TreeLiteralContainer
            {
                DisplayName = new ExpressionMetaData { Name = (string)c["text"], Source = (string)c["text"] },
                FetchFields = new List<TreeFetchFieldMapping>
                {
                    new TreeFetchFieldMapping("SubCategory_Valid", (string)c["id"]),
                    new TreeFetchFieldMapping("SubCategory", (string)c["text"])
                }
            }).ToList();
        }

        public static KnowledgeSearchResults SearchKnowledge(SearchQuery query, long pageNumber, long pageSize, string orderBy, ISessionContext sessionContext)
        {
            // A page size of zero or less becomes 50.
            if (pageSize <= 0)
                pageSize = 50;
            var results = new KnowledgeSearchResults();
            using (var connection = new Connection(sessionContext))
            {
                var objectQuery = CreateKnowledgeQuery(sessionContext, connection, query, orderBy, out var key);
                // Page numbers and rows are 1-based: pageNumber 3 with pageSize 20 starts at row
                // (3-1)*20+1 = 41, and pageNumber 0 or below starts at row 1.
                objectQuery.Pagination = new PaginationStruct { PaginationRowBegin = (int)(Math.Max(0, pageNumber - 1) * pageSize) + 1, PaginationNumberOfRows = (int)pageSize };
                foreach (var r in objectQuery)
                {
                    // TotalCount is set from the query on each row read, so an empty page leaves
                    // it at its initial value.
                    results.TotalCount = objectQuery.GetRowCount;
                    results.Articles.Add(ReadArticle(r, key));
                }
            }
            return results;
        }

        public static KnowledgeSearchResult SearchSelfServiceKnowledge(List<SearchSource> sources, List<SearchCondition> searchQuery, int rowBegin, int numberOfRows,
            string orderBy, ISessionContext sessionContext)
        {
            var result = new KnowledgeSearchResult();
            // Returns an empty result unless at least one source names a knowledge table; beyond
            // this check the sources don't shape the query.
            if (sources == null || !sources.Any(s => IsKnowledgeSource(s)))
                return result;
            if (numberOfRows <= 0)
                numberOfRows = 50;
            using (var connection = new Connection(sessionContext))
            {
                var objectQuery = CreateKnowledgeQuery(sessionContext, connection, searchQuery, orderBy, out var key);
                // rowBegin is 0-based and shifted to the query's 1-based start, e.g. rowBegin 0
                // gives row 1; a numberOfRows of zero or less was replaced by 50 just above.
                objectQuery.Pagination = new PaginationStruct { PaginationRowBegin = rowBegin + 1, PaginationNumberOfRows = numberOfRows };
                foreach (var r in objectQuery)
                {
                    result.totalCount = (int)objectQuery.GetRowCount;
                    var article = ReadArticle(r, key);
                    result.items.Add(new Dictionary<string, object>
                    {
                        { "RecId", article.RecId }, { "Title", article.Title }, { "Details", article.Content },
                        { "TableRef", article.TableRef }, { "LastModDateTime", article.LastModified }
                    });
                }
            }
            return result;
        }

        private static bool IsKnowledgeSource(SearchSource source)
        {
            // Uses the configured table ref, else the source name, and tests it as a
            // case-insensitive prefix, so frs_knowledge# also counts.
            var tableRef = source?.SourceConfig?.TableRef ?? source?.SourceName;
            return tableRef != null && tableRef.StartsWith("FRS_Knowledge", StringComparison.OrdinalIgnoreCase);
        }

        private static ObjectQuery CreateKnowledgeQuery(ISessionContext sessionContext, IConnection connection, List<SearchCondition> conditions, string orderBy, out string key)
        {
            var query = new ObjectQuery(sessionContext) { Connection = connection };
            var table = query.AddTable(KnowledgeTableRef);
            key = table.TableKey;
            query.AddFields(key, new[] { "RecId", TitleField, DetailsField, "LastModDateTime" });
            var all = conditions ?? new List<SearchCondition>();
            // Field conditions are added only when there are any; text conditions always go to
            // AddFulltextCondition with all words required and searchAttachments false.
            var fieldConditions = all.Where(c => !IsTextCondition(c)).ToList();
            if (fieldConditions.Count > 0)
                DataLayer.MetaData.ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, table, fieldConditions, KnowledgeTableRef, null);
            AddFulltextCondition(sessionContext, query, KnowledgeTableRef, all.Where(IsTextCondition).ToList(), false, false);

            // orderBy is split on whitespace: "Title desc" sorts Title descending, "Title"
            // ascending, and an empty or unknown field falls back to LastModDateTime descending
            // whatever direction was given.
            var order = (orderBy ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var orderField = order.Length > 0 && table.Table.Fields.ContainsKey(order[0]) ? order[0] : "LastModDateTime";
            var descending = orderField != (order.Length > 0 ? order[0] : null) || (order.Length > 1 && string.Equals(order[1], "desc", StringComparison.OrdinalIgnoreCase));
            var direction = descending ? MetaDataDefinition.OrderByDirection.Descending : MetaDataDefinition.OrderByDirection.Ascending;
            // Copied to a local because C# doesn't let a lambda capture an out parameter.
            var orderKey = key;
            query.AddOrderBy(r => r.of[orderKey, orderField], direction);
            return query;
        }

        private static bool IsTextCondition(SearchCondition condition)
        {
            // Every condition type other than these two is treated as a field condition.
            return condition.ConditionType == SearchConditionType.MatchedText || condition.ConditionType == SearchConditionType.FullText;
        }

        /// <summary>
        /// Null Title or Details become empty strings and a null LastModDateTime becomes null;
        /// TableRef is always the knowledge table ref.
        /// </summary>
        private static KnowledgeArticle ReadArticle(Record r, string key)
        {
            return new KnowledgeArticle
            {
                RecId = r.of[key, "RecId"].GetString(),
                Title = r.of[key, TitleField].IsNull() ? string.Empty : r.of[key, TitleField].GetString(),
                Content = r.of[key, DetailsField].IsNull() ? string.Empty : r.of[key, DetailsField].GetString(),
                TableRef = KnowledgeTableRef,
                LastModified = r.of[key, "LastModDateTime"].IsNull() ? (DateTime?)null : r.of[key, "LastModDateTime"].FetchDateTime()
            };
        }

        public static void AddFulltextCondition(ISessionContext sessionContext, ObjectQuery query, string tableRef, List<SearchCondition> searchQuery, bool searchAttachments,
            bool matchAnyWord)
        {
            // Words come from text conditions that aren't "!=" and aren't blank, split on
            // whitespace and de-duplicated ignoring case, e.g. "VPN vpn error" gives VPN and
            // error.
            var words = (searchQuery ?? new List<SearchCondition>())
                .Where(c => IsTextCondition(c) && c.Condition != "!=" && !string.IsNullOrWhiteSpace(c.FieldValue))
                .SelectMany(c => c.FieldValue.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (words.Count == 0)
                return;
            // Looks the table up by ref without its trailing #, falling back to the query's first
            // table.
            var table = query.FindObjectTable(tableRef.TrimEnd('#')) ?? query.FirstTable;
            var key = table.TableKey;
            var index = table.Table.FullTextSearchIndex;
            // With a full-text index the words become one prefix-match expression, e.g. VPN and
            // error give "VPN*" AND "error*", or OR when matchAnyWord; double quotes inside a word
            // are removed.
            if (index != null && index.Fields != null && index.Fields.Count > 0)
            {
                query.AddFullTextWhere(key, string.Join(matchAnyWord ? " OR " : " AND ", words.Select(w => "\"" + w.Replace("\"", string.Empty) + "*\"")));
                return;
            }
            // Without an index LIKE filters run on Title and Details where they exist; with only
            // one, it serves as both, and with neither the display field or RecId is searched.
            var fields = new[] { TitleField, DetailsField }.Where(f => table.Table.Fields.ContainsKey(f)).ToArray();
            if (fields.Length == 0)
                fields = new[] { table.Table.DisplayFieldRef ?? "RecId" };
            var title = fields[0];
            var details = fields[fields.Length - 1];
            if (matchAnyWord)
            {
                var patterns = words.Select(w => "%" + w + "%").ToArray();
                var first = patterns[0];
                var last = patterns[patterns.Length - 1];
                query.AddWhere(r => SQLFunctions.Like(r.of[key, title], (DataValue)first) || SQLFunctions.Like(r.of[key, details], (DataValue)first)
                    || SQLFunctions.Like(r.of[key, title], (DataValue)last) || SQLFunctions.Like(r.of[key, details], (DataValue)last));
                return;
            }
            // All-words mode adds one filter per word, each matching Title or Details, so every
            // word must appear in at least one of the two fields.
            foreach (var word in words)
            {
                var pattern = "%" + word + "%";
                query.AddWhere(r => SQLFunctions.Like(r.of[key, title], (DataValue)pattern) || SQLFunctions.Like(r.of[key, details], (DataValue)pattern));
            }
        }

        /// <summary>
        /// Runs the shared query with no conditions, narrowed to one RecId, and returns null when
        /// no row matches.
        /// </summary>
        public static KnowledgeArticle GetArticleById(string recId, bool isRefresh, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(recId))
                throw new ArgumentException("The article id is required.", nameof(recId));
            using (var connection = new Connection(sessionContext))
            {
                var query = CreateKnowledgeQuery(sessionContext, connection, null, null, out var key);
                query.AddWhere(r => r.of[key, "RecId"] == (DataValue)recId);
                return query.Select(r => ReadArticle(r, key)).FirstOrDefault();
            }
        }

        public static SaveAndActionResponse SaveFeedback(string articleId, int? rating, bool isArticleUseful, string comments, string actionForIncidentCreation,
            ISessionContext sessionContext, Func<string, AttachmentsConfiguration> getAttachmentsConfiguration, Func<IExecuteAction> createAction, bool insertOnly)
        {
            var response = new SaveAndActionResponse();
            // Errors go into the response instead of being thrown, and the method returns before
            // any write; a rating, when given, must be 1 to 5.
            if (rating.HasValue && (rating.Value < 1 || rating.Value > 5))
            {
                response.errors.AddError("The rating must be between 1 and 5.");
                return response;
            }
            if (string.IsNullOrEmpty(articleId) || GetArticleById(articleId, false, sessionContext) == null)
            {
                response.errors.AddError("The knowledge article does not exist.");
                return response;
            }
            var userId = sessionContext.LoginID();
            // Unless insertOnly, the user's first existing feedback for the article is updated in
            // place; otherwise a new row is inserted, so insertOnly calls can add several rows per
            // user.
            var existing = insertOnly ? null : GetFeedbacks(articleId, userId, sessionContext).FirstOrDefault();
            using (var connection = new Connection(sessionContext))
            {
                if (existing != null)
                {
                    using (var update = new Update(FeedbackTable) { Connection = connection })
                    {
                        SetFeedbackValues(update, rating, isArticleUseful, comments);
                        update.AddWhere(r => r.tf["RecId"] == (DataValue)existing.RecId);
                        update.Execute();
                    }
                }
                else
                {
                    using (var insert = new Insert(FeedbackTable) { Connection = connection })
                    {
                        insert.SetValue("RecId", ODB.NewGuid());
                        insert.SetValue("ArticleLink_RecID", articleId);
                        insert.SetValue("UserId", userId);
                        // CreatedDateTime is written only on insert; LastModDateTime is set on
                        // both paths by SetFeedbackValues.
                        insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                        SetFeedbackValues(insert, rating, isArticleUseful, comments);
                        insert.Execute();
                    }
                }
            }
            response.saved = true;
            return response;
        }

        /// <summary>
        /// Shared by insert and update so both write the same four columns; a null rating is passed
        /// on as is.
        /// </summary>
        private static void SetFeedbackValues(InsertUpdate command, int? rating, bool isArticleUseful, string comments)
        {
            command.SetValue("Rating", rating);
            command.SetValue("IsArticleUseful", isArticleUseful);
            command.SetValue("Comments", comments);
            command.SetValue("LastModDateTime", DateTime.UtcNow);
        }

        public static List<ArticleFeedback> GetFeedbacksByArticleId(string articleId, ISessionContext sessionContext)
        {
            return GetFeedbacks(articleId, null, sessionContext);
        }

        public static ArticleFeedback GetFeedbackByArticleIdAndUser(string articleId, UserInfo userInfo, ISessionContext sessionContext)
        {
            // Uses the given user's login id, or the session user's when userInfo or its LoginId
            // is null, and returns the first match or null.
            return GetFeedbacks(articleId, userInfo?.LoginId ?? sessionContext.LoginID(), sessionContext).FirstOrDefault();
        }

        /// <summary>
        /// A null userId drops the user filter, returning every feedback row for the article.
        /// </summary>
        private static List<ArticleFeedback> GetFeedbacks(string articleId, string userId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new Query { Connection = connection })
            {
                query.AddTable(FeedbackTable);
                query.AddFields("RecId", "ArticleLink_RecID", "UserId", "Rating", "IsArticleUseful", "Comments");
                query.AddWhere(r => r.tf["ArticleLink_RecID"] == (DataValue)articleId);
                if (userId != null)
                    query.AddWhere(r => r.tf["UserId"] == (DataValue)userId);
                // A null Rating stays null, IsArticleUseful is true only when FetchBool returns
                // true, and a null comment stays null.
                return query.Select(r => new ArticleFeedback
                {
                    RecId = r.tf["RecId"].GetString(),
                    ArticleId = r.tf["ArticleLink_RecID"].GetString(),
                    UserId = r.tf["UserId"].GetString(),
                    Rating = r.tf["Rating"].IsNull() ? (int?)null : Convert.ToInt32(r.tf["Rating"].GetValue()),
                    IsArticleUseful = r.tf["IsArticleUseful"].FetchBool() == true,
                    Comments = r.tf["Comments"].IsNull() ? null : r.tf["Comments"].GetString()
                }).ToList();
            }
        }
    }
}
