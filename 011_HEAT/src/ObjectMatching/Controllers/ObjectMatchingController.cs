/*
 * Stores object matching definitions as JSON in the Frs_def_object_matching table, keyed by a Name
 * column, and serves reads, inserts, updates and deletes of them; each read deserializes fresh
 * objects sorted by name. The search entry points turn a source's table, title and preview fields
 * and search text into an ObjectQuery. That query uses full-text terms when the table has a
 * full-text index and LIKE patterns otherwise, and rows are scored by word hits. Localization
 * rewrites button labels, filter names and source display names in place, from translations and
 * table metadata. Update buttons evaluate field expressions against the main and matched records,
 * then either return the values or save them in a transaction. A reverse-index builder records
 * which table fields each definition's sources refer to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.MetaData.ReverseIndex;
using HEAT.ObjectMatching.Localization;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.ObjectMatching;
using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;

namespace HEAT.ObjectMatching.Controllers
{
    public static class ObjectMatchingController
    {
        /// <summary>
        /// Table holding one row per definition, with Name and JSON Definition columns; it is also
        /// passed as the object type when translations for a definition's buttons and filters are
        /// looked up.
        /// </summary>
        public const string ObjectMatchingObjectType = "Frs_def_object_matching";

        /// <summary>
        /// Table reference prefix of knowledge tables; sources whose TableRef starts with it,
        /// ignoring case, are dropped from the universal search when knowledge is not licensed.
        /// </summary>
        private const string KnowledgeTablePrefix = "Frs_Knowledge#";

        /// <summary>
        /// Result of SearchObjects: items holds only the requested page of the merged, score-sorted
        /// rows, while totalCount and countsBySource count every matching row per source.
        /// </summary>
        public class SearchObjectsResult
        {
            public List<ObjectMatchingSearchResultItem> items { get; set; } = new List<ObjectMatchingSearchResultItem>();

            public int totalCount { get; set; }

            public Dictionary<string, int> countsBySource { get; set; } = new Dictionary<string, int>();
        }

        public static string GetButtonKey(string parentSourceName, string sourceName, string label)
        {
            return BuildKey("Button", parentSourceName, sourceName, label);
        }

        public static string GetFilterKey(string parentSourceName, string sourceName, string filterName)
        {
            return BuildKey("Filter", parentSourceName, sourceName, filterName);
        }

        /// <summary>
        /// Builds the translation key shared by buttons and filters. Example: parent "Incident",
        /// source "Task", kind "Button" and name "Link" give
        /// "SearchSources.Incident.Task.Button.Link"; with an empty or null parent the result is
        /// "SearchSources.Task.Button.Link".
        /// </summary>
        private static string BuildKey(string kind, string parentSourceName, string sourceName, string name)
        {
            var source = string.IsNullOrEmpty(parentSourceName) ? sourceName : parentSourceName + "." + sourceName;
            return string.Format("SearchSources.{0}.{1}.{2}", source, kind, name);
        }

        /// <summary>
        /// Replaces the button labels and filter names of every top-level and child source with
        /// their translations for the session's language, in place; nothing happens when the
        /// definition, its sources or the localization controller is null.
        /// </summary>
        public static void LocalizeButtonsAndFilters(Models.ObjectMatching objectMatching, ISessionContext sessionContext, ILocalizationController localization)
        {
            if (objectMatching?.SearchSources == null || localization == null)
                return;
            foreach (var source in objectMatching.SearchSources)
            {
                // Top-level sources pass an empty parent, so their keys have no parent segment;
                // child sources are keyed under their parent's SourceName.
                LocalizeSource(objectMatching.Name, string.Empty, source, sessionContext, localization);
                if (source.ChildObjectsSources == null)
                    continue;
                foreach (var child in source.ChildObjectsSources)
                    LocalizeSource(objectMatching.Name, source.SourceName, child, sessionContext, localization);
            }
        }

        /// <summary>
        /// The key is built from the label or name as it stands before it is overwritten, so the
        /// stored text serves both as part of the key and as the fallback.
        /// </summary>
        private static void LocalizeSource(string objectMatchingName, string parentSourceName, SearchSource source, ISessionContext sessionContext, ILocalizationController localization)
        {
            if (source.SourceConfig?.Buttons != null)
            {
                foreach (var button in source.SourceConfig.Buttons)
                    button.Label = Translate(objectMatchingName, GetButtonKey(parentSourceName, source.SourceName, button.Label), button.Label, sessionContext, localization);
            }
            if (source.FilterConfig != null)
            {
                foreach (var filter in source.FilterConfig)
                    filter.Name = Translate(objectMatchingName, GetFilterKey(parentSourceName, source.SourceName, filter.Name), filter.Name, sessionContext, localization);
            }
        }

        /// <summary>
        /// Looks up the cached translations for this definition and key, then picks the one for the
        /// session's language pack. The English text is returned when there is no translation set,
        /// no entry for the culture, or the value is not a non-empty string.
        /// </summary>
        private static string Translate(string objectMatchingName, string propertyName, string english, ISessionContext sessionContext, ILocalizationController localization)
        {
            var translations = localization.GetCachedTranslationsByField(ObjectMatchingObjectType, objectMatchingName, propertyName, false, sessionContext);
            var culture = sessionContext.LanguagePack();
            var translation = translations?.GetTranslationByCulture(culture);
            var value = translation?.Value as string;
            return string.IsNullOrEmpty(value) ? english : value;
        }

        /// <summary>
        /// Sets the DisplayName of each source and child source to the display name from its
        /// table's metadata, in place.
        /// </summary>
        public static void LocalizeSearchSources(Models.ObjectMatching objectMatching, ISessionContext sessionContext)
        {
            if (objectMatching?.SearchSources == null)
                return;
            foreach (var source in objectMatching.SearchSources)
            {
                LocalizeSourceName(source, sessionContext);
                if (source.ChildObjectsSources != null)
                    source.ChildObjectsSources.ForEach(child => LocalizeSourceName(child, sessionContext));
            }
        }

        private static void LocalizeSourceName(SearchSource source, ISessionContext sessionContext)
        {
            var tableRef = source.SourceConfig?.TableRef;
            if (string.IsNullOrEmpty(tableRef))
                return;
            // A source keeps its current DisplayName when it has no TableRef, when the table
            // metadata is not found, or when the metadata has no display name.
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            if (table != null && !string.IsNullOrEmpty(table.DisplayName))
                source.DisplayName = table.DisplayName;
        }

        /// <summary>
        /// Label for a reverse-index entry. Example: id "Search" with refPoint
        /// "SearchSources[0].SourceConfig.TitleField" gives "Object Matching Search
        /// (SearchSources[0].SourceConfig.TitleField)"; an empty refPoint gives "Object Matching
        /// Search".
        /// </summary>
        public static string GetObjectMatchingText(string objectMatchingId, string refPoint, MetaDataReverseIndexContext context)
        {
            return string.IsNullOrEmpty(refPoint)
                ? string.Format("Object Matching {0}", objectMatchingId)
                : string.Format("Object Matching {0} ({1})", objectMatchingId, refPoint);
        }

        /// <summary>
        /// Rebuilds the reverse-index references for all stored definitions. Refs are reset first,
        /// and each definition sets RefType and RefId. Each top-level and child source then adds
        /// refs for its title and preview fields, and the collected refs are written in one bulk
        /// insert at the end.
        /// </summary>
        public static void AddObjectMatchings(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var objectMatching in ReadObjectMatchings(null, context.Connection))
            {
                context.RefType = "ObjectMatching";
                context.RefId = objectMatching.Name;
                for (var i = 0; i < objectMatching.SearchSources.Count; i++)
                {
                    var source = objectMatching.SearchSources[i];
                    // Ref points record the path inside the definition, such as "SearchSources[1]"
                    // or "SearchSources[1].ChildObjectsSources[0]".
                    AddSourceRefs(source, string.Format("SearchSources[{0}]", i), context);
                    for (var j = 0; source.ChildObjectsSources != null && j < source.ChildObjectsSources.Count; j++)
                        AddSourceRefs(source.ChildObjectsSources[j], string.Format("SearchSources[{0}].ChildObjectsSources[{1}]", i, j), context);
                }
            }
            MetaDataReverseIndex.BulkInsertRefs(context);
        }

        /// <summary>
        /// Adds a field ref for TitleField and for PreviewField when each is set. RefPoint is set
        /// on the shared context before each AddFieldRefs call, because that call reads it from
        /// there. Sources without a table add nothing.
        /// </summary>
        private static void AddSourceRefs(SearchSource source, string refPoint, MetaDataReverseIndexContext context)
        {
            var config = source.SourceConfig;
            if (config == null || string.IsNullOrEmpty(config.TableRef))
                return;
            foreach (var field in new[] { "TitleField", "PreviewField" })
            {
                var value = field == "TitleField" ? config.TitleField : config.PreviewField;
                if (string.IsNullOrEmpty(value))
                    continue;
                context.RefPoint = refPoint + ".SourceConfig." + field;
                MetaDataReverseIndex.AddFieldRefs(config.TableRef, value, null, null, null, context);
            }
        }

        /// <summary>
        /// Reads all definitions flagged as universal search and picks the one whose Name equals
        /// tabTitle, ignoring case; otherwise it takes the first in name order. Returns null when
        /// no universal definition exists.
        /// </summary>
        public static Models.ObjectMatching GetUniversalSearch(ISessionContext sessionContext, bool isKnowledgeLicensed, string tabTitle = null, string role = null)
        {
            List<Models.ObjectMatching> universal;
            using (var connection = new Connection(sessionContext))
            {
                universal = ReadObjectMatchings(null, connection).Where(o => o.IsUniversalSearch).ToList();
            }
            var objectMatching = universal.FirstOrDefault(o => !string.IsNullOrEmpty(tabTitle) && string.Equals(o.Name, tabTitle, StringComparison.OrdinalIgnoreCase))
                ?? universal.FirstOrDefault();
            if (objectMatching == null)
                return null;
            // Without a knowledge license, knowledge sources are removed before localization;
            // sources with a null TableRef stay. The change applies to the freshly deserialized
            // objects, not to the stored JSON.
            if (!isKnowledgeLicensed)
                objectMatching.SearchSources.RemoveAll(s => s.SourceConfig?.TableRef != null && s.SourceConfig.TableRef.StartsWith(KnowledgeTablePrefix, StringComparison.OrdinalIgnoreCase));
            LocalizeSearchSources(objectMatching, sessionContext);
            return objectMatching;
        }

        /// <summary>
        /// Returns the stored definition with this Name, unlocalized; null comes back for a null or
        /// empty name or when no row matches.
        /// </summary>
        public static Models.ObjectMatching GetObjectMatchingByName(string name, ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog, ILocalizationController localization)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            using (var connection = new Connection(sessionContext))
            {
                return ReadObjectMatchings(name, connection).FirstOrDefault();
            }
        }

        /// <summary>
        /// Reads definition rows, filtered to Name equal to name unless name is null, deserializes
        /// each Definition column and overwrites its Name with the Name column. Rows whose JSON
        /// yields null are skipped. The result is sorted by Name, ignoring case, and this order
        /// decides which definition GetUniversalSearch falls back to.
        /// </summary>
        private static List<Models.ObjectMatching> ReadObjectMatchings(string name, IConnection connection)
        {
            var result = new List<Models.ObjectMatching>();
            using (var query = new Query { Connection = connection })
            {
                query.AddTable(ObjectMatchingObjectType);
                query.AddFields("Name", "Definition");
                if (name != null)
                    query.AddWhere(r => r.tf["Name"] == (DataValue)name);
                foreach (var r in query)
                {
                    var objectMatching = JsonReadWrite.JsonObject.JsonToObject<Models.ObjectMatching>(r.tf["Definition"].GetString());
                    if (objectMatching == null)
                        continue;
                    objectMatching.Name = r.tf["Name"].GetString();
                    result.Add(objectMatching);
                }
            }
            return result.OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Gives the same stored, unlocalized definition as GetObjectMatchingByName.
        /// </summary>
        public static Models.ObjectMatching GetObjectMatchingByNameForEdit(string name, ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog, ILocalizationController localization)
        {
            return GetObjectMatchingByName(name, sessionContext, changeLog, localization);
        }

        /// <summary>
        /// Returns every stored definition, unlocalized and sorted by Name, ignoring case.
        /// </summary>
        public static List<Models.ObjectMatching> GetAllObjectMatchings(ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog, ILocalizationController localization, HttpRequest request)
        {
            using (var connection = new Connection(sessionContext))
            {
                return ReadObjectMatchings(null, connection);
            }
        }

        /// <summary>
        /// Validates the definition and checks that no row has the same Name. It then stores Name
        /// and the JSON definition and calls the change log on the same connection after the
        /// insert. Failures return Success false with the message and the unchanged input.
        /// </summary>
        public static ObjectMatchingResponse InsertObjectMatching(Models.ObjectMatching objectMatching, ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog)
        {
            var message = Validate(objectMatching);
            if (message == null && !IsNameUnique(objectMatching.Name, sessionContext))
                message = "Object matching with the same name already exists.";
            if (message != null)
                return new ObjectMatchingResponse { Success = false, Message = message, ObjectMatching = objectMatching };
            // LastModified is set before serializing, so the stored JSON carries it.
            objectMatching.LastModified = DateTime.UtcNow;
            using (var connection = new Connection(sessionContext))
            using (var insert = new Insert(ObjectMatchingObjectType) { Connection = connection })
            {
                insert.SetValue("Name", objectMatching.Name);
                insert.SetValue("Definition", JsonReadWrite.JsonObject.ObjectToJson(objectMatching));
                insert.Execute();
                changeLog?.Invoke(sessionContext, connection, objectMatching.Name);
            }
            return new ObjectMatchingResponse { Success = true, ObjectMatching = objectMatching };
        }

        /// <summary>
        /// Validates the definition and rewrites the Definition of the row with the same Name. The
        /// change log runs before the update, so it also runs when no row matches; in that case the
        /// response is Success false.
        /// </summary>
        public static ObjectMatchingResponse UpdateObjectMatching(Models.ObjectMatching objectMatching, ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog, ILocalizationController localization)
        {
            var message = Validate(objectMatching);
            if (message != null)
                return new ObjectMatchingResponse { Success = false, Message = message, ObjectMatching = objectMatching };
            objectMatching.LastModified = DateTime.UtcNow;
            int updated;
            using (var connection = new Connection(sessionContext))
            {
                changeLog?.Invoke(sessionContext, connection, objectMatching.Name);
                using (var update = new Update(ObjectMatchingObjectType) { Connection = connection })
                {
                    update.SetValue("Definition", JsonReadWrite.JsonObject.ObjectToJson(objectMatching));
                    update.AddWhere(r => r.tf["Name"] == (DataValue)objectMatching.Name);
                    updated = update.Execute();
                }
            }
            // The affected-row count from Execute tells whether a row with this Name existed.
            return updated == 0
                ? new ObjectMatchingResponse { Success = false, Message = "Object matching does not exist.", ObjectMatching = objectMatching }
                : new ObjectMatchingResponse { Success = true, ObjectMatching = objectMatching };
        }

        /// <summary>
        /// Calls the change log and deletes the row with this Name on one connection; nothing is
        /// returned, whether or not a row existed.
        /// </summary>
        public static void DeleteObjectMatching(string name, ISessionContext sessionContext, Func<ISessionContext, IConnection, string, ChangeLogState> changeLog)
        {
            using (var connection = new Connection(sessionContext))
            {
                changeLog?.Invoke(sessionContext, connection, name);
                using (var delete = new Delete(ObjectMatchingObjectType) { Connection = connection })
                {
                    delete.AddWhere(r => r.tf["Name"] == (DataValue)name);
                    delete.Execute();
                }
            }
        }

        /// <summary>
        /// True when no readable row has this Name. A null name is searched as an empty string
        /// instead of reading all rows, and rows whose JSON deserializes to null are not counted.
        /// </summary>
        public static bool IsNameUnique(string name, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                return ReadObjectMatchings(name ?? string.Empty, connection).Count == 0;
            }
        }

        /// <summary>
        /// Returns the first broken rule, or null when the definition is valid. The name must not
        /// be blank, SearchSources must not be null, and each source needs a TableRef or at least
        /// one child source. An empty source list passes.
        /// </summary>
        private static string Validate(Models.ObjectMatching objectMatching)
        {
            if (objectMatching == null || string.IsNullOrWhiteSpace(objectMatching.Name))
                return "Object matching name is required.";
            if (objectMatching.SearchSources == null || objectMatching.SearchSources.Any(s => string.IsNullOrEmpty(s.SourceConfig?.TableRef) && (s.ChildObjectsSources == null || s.ChildObjectsSources.Count == 0)))
                return "Every search source needs a business object.";
            return null;
        }

        /// <summary>
        /// Builds a source for each child table of tableRef, keyed by the child's TableRef,
        /// ignoring case. Example: child "Task#Assignment" gives a source named "Task#Assignment"
        /// with that TableRef; a trailing '#' is trimmed from the name only.
        /// </summary>
        public static Dictionary<string, SearchSource> GetChildSourcesByGroupObject(string tableRef, ISessionContext sessionContext)
        {
            var result = new Dictionary<string, SearchSource>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in GetChildTables(tableRef, sessionContext))
            {
                result[child.TableRef] = new SearchSource
                {
                    SourceName = child.TableRef.TrimEnd('#'),
                    DisplayName = child.DisplayName,
                    SourceConfig = new SourceConfig { TableRef = child.TableRef }
                };
            }
            return result;
        }

        /// <summary>
        /// True when at least one table's TableRef starts with tableRef plus '#' and is longer than
        /// that prefix.
        /// </summary>
        public static bool IsGroupObject(string tableRef, ISessionContext sessionContext)
        {
            return GetChildTables(tableRef, sessionContext).Any();
        }

        /// <summary>
        /// Decided from the string alone: true when the reference has a '#' that is not its last
        /// character. Examples: "Task#Assignment" gives true, while "Task#" and "Task" give false.
        /// </summary>
        public static bool IsPartOfGroupObject(string tableRef, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(tableRef))
                return false;
            var hashIndex = tableRef.IndexOf('#');
            return hashIndex >= 0 && hashIndex < tableRef.Length - 1;
        }

        /// <summary>
        /// Lists the tables whose TableRef starts with the group prefix, ignoring case, and is
        /// longer than it. Example: "Task" or "Task#" gives the prefix "Task#", which matches
        /// "Task#Assignment" but not "Task#" itself. The list is materialized, so the metadata is
        /// enumerated once.
        /// </summary>
        private static IEnumerable<ITableMetaDataBrief> GetChildTables(string tableRef, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(tableRef))
                return Enumerable.Empty<ITableMetaDataBrief>();
            var groupPrefix = tableRef.EndsWith("#", StringComparison.Ordinal) ? tableRef : tableRef + "#";
            return Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(sessionContext)
                .Where(t => t.TableRef != null && t.TableRef.Length > groupPrefix.Length
                    && t.TableRef.StartsWith(groupPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// True only when both tables exist and the matched table has a relationship to the
        /// object's table.
        /// </summary>
        public static bool HasRelationship(string objectType, string matchedObjectType, ISessionContext sessionContext)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(objectType, sessionContext);
            var matchedTable = Meta.Readonly.Get<ITableMetaData>(matchedObjectType, sessionContext);
            return table != null && matchedTable != null && matchedTable.FindRelationship(sessionContext, table) != null;
        }

        /// <summary>
        /// Searches one source for a page of matches and throws ArgumentException when the source
        /// has no table. pageNumber is zero-based: pageSize 10 with pageNumber 2 skips 20 rows and
        /// starts at row 21. Each filter's expression is added as a condition, and stopWordsRemoved
        /// is always empty.
        /// </summary>
        public static ObjectMatchingResult SearchObjectMatchings(SourceConfig config, List<ObjectMatchingFilter> filters, string searchText, int pageSize, int pageNumber,
            string objectRecId, string objectType, DataModel objectData, ISessionContext sessionContext)
        {
            if (config == null || string.IsNullOrEmpty(config.TableRef))
                throw new ArgumentException("The search source has no business object.", nameof(config));
            int total;
            var items = SearchSource(config, searchText, null, query =>
            {
                foreach (var filter in filters ?? new List<ObjectMatchingFilter>())
                    query.AddWhere(filter.ExpressionValue?.Expression);
                // When the search runs on the record's own table, the record itself is excluded,
                // so it is not matched to itself.
                if (!string.IsNullOrEmpty(objectRecId) && string.Equals(objectType, config.TableRef, StringComparison.OrdinalIgnoreCase))
                    query.AddWhere(r => r.of[query.FirstTable.TableKey, "RecId"] != (DataValue)objectRecId);
            }, pageSize * pageNumber, pageSize, sessionContext, out total);
            return new ObjectMatchingResult { items = items, totalCount = total, stopWordsRemoved = string.Empty };
        }

        /// <summary>
        /// Builds and runs one query on the source table with RecId, title and preview fields,
        /// optional search conditions, a text search on the words and the caller's extra
        /// conditions. Rows are ordered by title and paged. total is the query's row count, not the
        /// number of items returned.
        /// </summary>
        private static List<ObjectMatchingSearchResultItem> SearchSource(SourceConfig config, string searchText, List<SearchCondition> conditions, Action<ObjectQuery> addWhere,
            int skip, int take, ISessionContext sessionContext, out int total)
        {
            var items = new List<ObjectMatchingSearchResultItem>();
            total = 0;
            // The title falls back to RecId and the preview to the title, so a source with no
            // configured fields still returns rows.
            var titleField = string.IsNullOrEmpty(config.TitleField) ? "RecId" : config.TitleField;
            var previewField = string.IsNullOrEmpty(config.PreviewField) ? titleField : config.PreviewField;
            // Splitting with a null separator splits on whitespace, and empty entries are dropped,
            // so null or blank text gives no words and no text condition.
            var words = (searchText ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            using (var connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext) { Connection = connection };
                var table = query.AddTable(config.TableRef);
                var key = table.TableKey;
                query.AddField(key, "RecId");
                query.AddField(key, titleField);
                // When the preview falls back to the title, that field is queried only once.
                if (previewField != titleField)
                    query.AddField(key, previewField);
                if (conditions != null && conditions.Count > 0)
                    DataLayer.MetaData.ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, table, conditions, config.TableRef, null);
                var index = table.Table.FullTextSearchIndex;
                // Full-text search is used only when there are words and the table has a full-text
                // index with fields. Each word becomes a quoted prefix term with its quotes
                // removed, and the terms are joined with AND: the text net "crash gives "net*" AND
                // "crash*".
                if (words.Length > 0 && index != null && index.Fields != null && index.Fields.Count > 0)
                    query.AddFullTextWhere(key, string.Join(" AND ", words.Select(w => "\"" + w.Replace("\"", string.Empty) + "*\"")));
                else
                {
                    foreach (var word in words)
                    {
                        // Otherwise each word adds its own LIKE condition on the title or the
                        // preview. pattern is declared inside the loop, so each lambda captures
                        // its own word. Example: "disk" gives "%disk%".
                        var pattern = "%" + word + "%";
                        query.AddWhere(r => SQLFunctions.Like(r.of[key, titleField], (DataValue)pattern) || SQLFunctions.Like(r.of[key, previewField], (DataValue)pattern));
                    }
                }
                // Caller conditions, such as filters and self-exclusion, are added after the
                // search conditions and before ordering and pagination.
                addWhere?.Invoke(query);
                query.AddOrderBy(r => r.of[key, titleField]);
                // PaginationRowBegin is one-based, hence skip + 1; a take of zero or less falls
                // back to 50 rows.
                query.Pagination = new PaginationStruct { PaginationRowBegin = skip + 1, PaginationNumberOfRows = take > 0 ? take : 50 };
                foreach (var r in query)
                {
                    // total is set inside the loop, so it stays 0 when no row comes back; a row
                    // count above int.MaxValue is clamped.
                    total = query.GetRowCount > int.MaxValue ? int.MaxValue : (int)query.GetRowCount;
                    // Null field values become empty strings, so scoring and output never see
                    // null.
                    var title = r.of[key, titleField].IsNull() ? string.Empty : r.of[key, titleField].GetString();
                    var preview = r.of[key, previewField].IsNull() ? string.Empty : r.of[key, previewField].GetString();
                    // The score gives two points for each word found in the title and one for each
                    // word found in the preview, ignoring case. Example: with the words disk and
                    // full, title "Disk error" and preview "Disk full" score 1*2 + 2 = 4. When the
                    // preview is the title, each title hit scores 3.
                    items.Add(new ObjectMatchingSearchResultItem
                    {
                        recId = r.of[key, "RecId"].GetString(),
                        objectType = config.TableRef,
                        title = title,
                        preview = preview,
                        score = words.Count(w => title.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) * 2
                            + words.Count(w => preview.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Runs SearchObjectMatchings on each source with only its RunByDefault filters and the
        /// same page arguments, so each source adds up to one page of items. Items are appended in
        /// source order and totals are summed. A source without a table throws from
        /// SearchObjectMatchings, and a null source list gives an empty result.
        /// </summary>
        public static ObjectMatchingResult SearchGroupObjectMatchings(List<SearchSource> sources, string searchText, int pageSize, int pageNumber,
            string objectRecId, string objectType, DataModel objectData, ISessionContext sessionContext)
        {
            var result = new ObjectMatchingResult();
            if (sources == null)
                return result;
            foreach (var source in sources)
            {
                // A null FilterConfig passes null filters, which SearchObjectMatchings treats as
                // none.
                var sourceResult = SearchObjectMatchings(source.SourceConfig, source.FilterConfig?.Where(f => f.RunByDefault).ToList(),
                    searchText, pageSize, pageNumber, objectRecId, objectType, objectData, sessionContext);
                if (sourceResult == null)
                    continue;
                result.items.AddRange(sourceResult.items);
                result.totalCount += sourceResult.totalCount;
                result.stopWordsRemoved = sourceResult.stopWordsRemoved ?? result.stopWordsRemoved;
            }
            return result;
        }

        /// <summary>
        /// Searches every source that has a table, then merges and pages in memory. rowBegin is a
        /// zero-based skip and numberOfRows a take, both applied after sorting by score, highest
        /// first.
        /// </summary>
        public static SearchObjectsResult SearchObjects(List<SearchSource> sources, List<SearchCondition> searchQuery, int rowBegin, int numberOfRows, ISessionContext sessionContext)
        {
            var result = new SearchObjectsResult();
            var conditions = searchQuery ?? new List<SearchCondition>();
            // The values of all text and full-text conditions are joined with spaces into one
            // search text; blank values are dropped.
            var text = string.Join(" ", conditions.Where(IsTextCondition).Select(c => c.FieldValue).Where(v => !string.IsNullOrWhiteSpace(v)));
            var fieldConditions = conditions.Where(c => !IsTextCondition(c)).ToList();
            var found = new List<ObjectMatchingSearchResultItem>();
            foreach (var source in (sources ?? new List<SearchSource>()).Where(s => !string.IsNullOrEmpty(s.SourceConfig?.TableRef)))
            {
                int count;
                // Each source gets the non-text conditions that have no ObjectId or an ObjectId
                // equal to its TableRef, ignoring case. It is read in full, with skip 0 and take
                // int.MaxValue, so the merge can rank rows across sources.
                found.AddRange(SearchSource(source.SourceConfig, text, fieldConditions.Where(c => string.IsNullOrEmpty(c.ObjectId) || string.Equals(c.ObjectId, source.SourceConfig.TableRef, StringComparison.OrdinalIgnoreCase)).ToList(),
                    null, 0, int.MaxValue, sessionContext, out count));
                // Counts are keyed by SourceName, or by TableRef when the name is null; when two
                // sources share a key the later count is kept, while totalCount adds both.
                result.countsBySource[source.SourceName ?? source.SourceConfig.TableRef] = count;
                result.totalCount += count;
            }
            // OrderByDescending is stable, so equal scores keep source order and, within a source,
            // title order.
            result.items = found.OrderByDescending(i => i.score).Skip(rowBegin).Take(numberOfRows).ToList();
            return result;
        }

        /// <summary>
        /// Text and full-text conditions feed the word search; all other condition types become
        /// query conditions.
        /// </summary>
        private static bool IsTextCondition(SearchCondition condition)
        {
            return condition.ConditionType == SearchConditionType.MatchedText || condition.ConditionType == SearchConditionType.FullText;
        }

        /// <summary>
        /// Same as the overload below, with no layout or form view name.
        /// </summary>
        public static SaveAndActionResponse ExecuteUpdateButtonAction(ObjectMatchingUpdateField[] updateFields, string mainTableRef, string mainObjId,
            string matchedTableRef, string matchedObjId, DataModel mainData, DataModel matchedData, ISessionContext sessionContext,
            Func<string, string, string, string, string, List<IFormMetaData>> getFormMetadataList)
        {
            return ExecuteUpdateButtonAction(updateFields, mainTableRef, mainObjId, matchedTableRef, matchedObjId, mainData, matchedData, null, null, sessionContext, getFormMetadataList);
        }

        /// <summary>
        /// Evaluates the update expressions without saving. When no error occurs, the values are
        /// returned in objectValues under mainObjId. Otherwise the errors are returned and nothing
        /// is added to objectValues.
        /// </summary>
        public static SaveAndActionResponse ExecuteUpdateButtonAction(ObjectMatchingUpdateField[] updateFields, string mainTableRef, string mainObjId,
            string matchedTableRef, string matchedObjId, DataModel mainData, DataModel matchedData, string layoutName, string formViewName, ISessionContext sessionContext,
            Func<string, string, string, string, string, List<IFormMetaData>> getFormMetadataList)
        {
            var response = new SaveAndActionResponse();
            var values = EvaluateUpdateFields(updateFields, mainTableRef, mainObjId, matchedTableRef, matchedObjId, mainData, matchedData, sessionContext, response.errors);
            if (!response.errors.HasResponseErrors())
            {
                var objectValues = new SaaS.Shared.SerializableDictionary<string, object>();
                foreach (var value in values)
                    objectValues[value.Key] = value.Value;
                response.objectValues[mainObjId] = objectValues;
            }
            return response;
        }

        /// <summary>
        /// Evaluates each update field's expression against the main and matched records and
        /// collects errors instead of throwing. An unknown main table gives one error and no
        /// values. A field that is not in the table, or that has an invalid expression, is skipped
        /// with an error while the other fields still run.
        /// </summary>
        private static Dictionary<string, object> EvaluateUpdateFields(ObjectMatchingUpdateField[] updateFields, string mainTableRef, string mainObjId, string matchedTableRef, string matchedObjId,
            DataModel mainData, DataModel matchedData, ISessionContext sessionContext, SaveResponseErrors errors)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var table = Meta.Readonly.Get<ITableMetaData>(mainTableRef, sessionContext);
            if (table == null)
            {
                errors.AddError(string.Format("Business object {0} does not exist.", mainTableRef));
                return values;
            }
            // Null data is replaced with an empty model, so the resolvers always have a record.
            var mainRecord = new ObjectFieldResolver(mainData ?? new DataModel(), mainObjId);
            var matchedRecord = new ObjectFieldResolver(matchedData ?? new DataModel(), matchedObjId);
            foreach (var field in updateFields ?? new ObjectMatchingUpdateField[0])
            {
                if (string.IsNullOrEmpty(field.FieldName) || !table.Fields.ContainsKey(field.FieldName))
                {
                    errors.AddError(string.Format("Field {0} does not exist in {1}.", field.FieldName, mainTableRef));
                    continue;
                }
                // Each field gets a new status, so one field's parse errors are not reported for
                // another.
                var status = new ExpressionStatus.Status(sessionContext, mainTableRef, matchedTableRef);
                // A pre-parsed Expression is used as it is; otherwise ExpressionText is parsed,
                // with null treated as empty.
                var expression = field.Expression ?? ExpressionParser2.ParseExpression(field.ExpressionText ?? string.Empty, status);
                if (expression.Tree == null || status.Errors.Any())
                {
                    // When parsing reported no errors but produced no tree, the generic message is
                    // the only error added.
                    errors.AddErrors(status.Errors.DefaultIfEmpty(string.Format("The expression of field {0} is not valid.", field.FieldName)));
                    continue;
                }
                // Values are keyed ignoring case, so a later field whose name differs only in case
                // replaces the earlier value.
                values[field.FieldName] = expression.GetValueOrPrompt(mainRecord, matchedRecord, sessionContext);
            }
            return values;
        }

        /// <summary>
        /// Evaluates the update fields the same way as ExecuteUpdateButtonAction, then saves them
        /// to the main record in one transaction with the action from createAction. Any error
        /// returns before Commit and leaves saved false; saved becomes true only after Commit.
        /// </summary>
        public static SaveAndActionResponse CommitUpdateButtonAction(ObjectMatchingUpdateField[] updateFields, string mainTableRef, string mainObjId,
            string matchedTableRef, string matchedObjId, DataModel mainData, DataModel matchedData, ISessionContext sessionContext, Func<object> createAction,
            Func<string, string, string, string, string, List<IFormMetaData>> getFormMetadataList)
        {
            var response = new SaveAndActionResponse();
            var values = EvaluateUpdateFields(updateFields, mainTableRef, mainObjId, matchedTableRef, matchedObjId, mainData, matchedData, sessionContext, response.errors);
            if (response.errors.HasResponseErrors())
                return response;
            using (var transaction = new ObjectTransaction(sessionContext))
            {
                transaction.AddUpdate(mainTableRef, mainObjId, values, response.errors);
                // The cast throws unless the result of createAction is an IExecuteAction.
                transaction.Execute(response.errors, (IExecuteAction)createAction(), response);
                // Returning here leaves the using block without calling Commit.
                if (response.errors.HasResponseErrors())
                    return response;
                transaction.Commit();
            }
            response.saved = true;
            return response;
        }
    }
}
