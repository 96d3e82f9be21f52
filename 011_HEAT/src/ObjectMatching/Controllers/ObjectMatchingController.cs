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
        public const string ObjectMatchingObjectType = "Frs_def_object_matching";

        private const string StoredInTenantDatabase = "Object matching definitions are stored in the tenant database (Bradalin_def_object_matching).";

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

        private static string BuildKey(string kind, string parentSourceName, string sourceName, string name)
        {
            var source = string.IsNullOrEmpty(parentSourceName) ? sourceName : parentSourceName + "." + sourceName;
            return string.Format("SearchSources.{0}.{1}.{2}", source, kind, name);
        }

        public static void LocalizeButtonsAndFilters(Models.ObjectMatching objectMatching, ISessionContext sessionContext, ILocalizationController localization)
        {
            if (objectMatching?.SearchSources == null || localization == null)
                return;
            foreach (var source in objectMatching.SearchSources)
            {
                LocalizeSource(objectMatching.Name, string.Empty, source, sessionContext, localization);
                if (source.ChildObjectsSources == null)
                    continue;
                foreach (var child in source.ChildObjectsSources)
                    LocalizeSource(objectMatching.Name, source.SourceName, child, sessionContext, localization);
            }
        }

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

        private static string Translate(string objectMatchingName, string propertyName, string english, ISessionContext sessionContext, ILocalizationController localization)
        {
            var translations = localization.GetCachedTranslationsByField(ObjectMatchingObjectType, objectMatchingName, propertyName, false, sessionContext);
            var culture = sessionContext.LanguagePack();
            var translation = translations?.GetTranslationByCulture(culture);
            var value = translation?.Value as string;
            return string.IsNullOrEmpty(value) ? english : value;
        }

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
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            if (table != null && !string.IsNullOrEmpty(table.DisplayName))
                source.DisplayName = table.DisplayName;
        }

        public static string GetObjectMatchingText(string objectMatchingId, string refPoint, MetaDataReverseIndexContext context)
        {
            return string.IsNullOrEmpty(refPoint)
                ? string.Format("Object Matching {0}", objectMatchingId)
                : string.Format("Object Matching {0} ({1})", objectMatchingId, refPoint);
        }

        public static void AddObjectMatchings(MetaDataReverseIndexContext context)
        {
            throw new NotImplementedException(StoredInTenantDatabase);
        }

        public static Models.ObjectMatching GetUniversalSearch(ISessionContext sessionContext, bool isKnowledgeLicensed, string tabTitle = null, string role = null)
        {
            throw new NotImplementedException(StoredInTenantDatabase);
        }

        public static Models.ObjectMatching GetObjectMatchingByName(string name, ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog, ILocalizationController localization)
        {
            throw new NotImplementedException(StoredInTenantDatabase);
        }

        public static Models.ObjectMatching GetObjectMatchingByNameForEdit(string name, ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog, ILocalizationController localization)
        {
            return GetObjectMatchingByName(name, sessionContext, changeLog, localization);
        }

        public static List<Models.ObjectMatching> GetAllObjectMatchings(ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog, ILocalizationController localization, HttpRequest request)
        {
            throw new NotImplementedException(StoredInTenantDatabase);
        }

        public static ObjectMatchingResponse InsertObjectMatching(Models.ObjectMatching objectMatching, ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog)
        {
            throw new NotImplementedException(StoredInTenantDatabase);
        }

        public static ObjectMatchingResponse UpdateObjectMatching(Models.ObjectMatching objectMatching, ISessionContext sessionContext,
            Func<ISessionContext, IConnection, string, ChangeLogState> changeLog, ILocalizationController localization)
        {
            throw new NotImplementedException(StoredInTenantDatabase);
        }

        public static void DeleteObjectMatching(string name, ISessionContext sessionContext, Func<ISessionContext, IConnection, string, ChangeLogState> changeLog)
        {
            throw new NotImplementedException(StoredInTenantDatabase);
        }

        public static bool IsNameUnique(string name, ISessionContext sessionContext)
        {
            throw new NotImplementedException(StoredInTenantDatabase);
        }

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

        public static bool IsGroupObject(string tableRef, ISessionContext sessionContext)
        {
            return GetChildTables(tableRef, sessionContext).Any();
        }

        public static bool IsPartOfGroupObject(string tableRef, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(tableRef))
                return false;
            var hashIndex = tableRef.IndexOf('#');
            return hashIndex >= 0 && hashIndex < tableRef.Length - 1;
        }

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

        public static bool HasRelationship(string objectType, string matchedObjectType, ISessionContext sessionContext)
        {
            throw new NotImplementedException("Relationship targets are resolved from the tenant's relationship definitions.");
        }

        public static ObjectMatchingResult SearchObjectMatchings(SourceConfig config, List<ObjectMatchingFilter> filters, string searchText, int pageSize, int pageNumber,
            string objectRecId, string objectType, DataModel objectData, ISessionContext sessionContext)
        {
            throw new NotImplementedException("Object matching searches run a full-text query on the tenant database.");
        }

        public static ObjectMatchingResult SearchGroupObjectMatchings(List<SearchSource> sources, string searchText, int pageSize, int pageNumber,
            string objectRecId, string objectType, DataModel objectData, ISessionContext sessionContext)
        {
            var result = new ObjectMatchingResult();
            if (sources == null)
                return result;
            foreach (var source in sources)
            {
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

        public static SearchObjectsResult SearchObjects(List<SearchSource> sources, List<SearchCondition> searchQuery, int rowBegin, int numberOfRows, ISessionContext sessionContext)
        {
            throw new NotImplementedException("Object searches run a full-text query on the tenant database.");
        }

        public static SaveAndActionResponse ExecuteUpdateButtonAction(ObjectMatchingUpdateField[] updateFields, string mainTableRef, string mainObjId,
            string matchedTableRef, string matchedObjId, DataModel mainData, DataModel matchedData, ISessionContext sessionContext,
            Func<string, string, string, string, string, List<IFormMetaData>> getFormMetadataList)
        {
            return ExecuteUpdateButtonAction(updateFields, mainTableRef, mainObjId, matchedTableRef, matchedObjId, mainData, matchedData, null, null, sessionContext, getFormMetadataList);
        }

        public static SaveAndActionResponse ExecuteUpdateButtonAction(ObjectMatchingUpdateField[] updateFields, string mainTableRef, string mainObjId,
            string matchedTableRef, string matchedObjId, DataModel mainData, DataModel matchedData, string layoutName, string formViewName, ISessionContext sessionContext,
            Func<string, string, string, string, string, List<IFormMetaData>> getFormMetadataList)
        {
            throw new NotImplementedException("Update buttons evaluate their expressions against the tenant's records.");
        }

        public static SaveAndActionResponse CommitUpdateButtonAction(ObjectMatchingUpdateField[] updateFields, string mainTableRef, string mainObjId,
            string matchedTableRef, string matchedObjId, DataModel mainData, DataModel matchedData, ISessionContext sessionContext, Func<object> createAction,
            Func<string, string, string, string, string, List<IFormMetaData>> getFormMetadataList)
        {
            throw new NotImplementedException("Update buttons save into the tenant's records.");
        }
    }
}
