/*
 * Turns a client object query into GridParams and runs it through GridData2 to produce one page of
 * results. GetGridParams copies paging and sort order, then uses either a named grid definition or
 * an in-memory grid built from the requested fields. On top of that it applies a saved search, a
 * keyword search, dependent master info, rollup relationships and field filters, reading metadata
 * from DataLayer.Meta.Readonly with the current session context. GetFieldFilterType maps field
 * metadata to the type string each built-in filter needs.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.WebUI;
using HEAT.WebUI.ClientObjectQuery;
using MetaDataDefinition;
using SaaS.WebUI.ClientData.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Services;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;

namespace SaaS.WebUI.ClientData
{
    using Query = HEAT.WebUI.ClientObjectQuery.Query;
    using SortField = SaaS.WebUI.Handlers.SortField;
    public class ClientObjectQuery : IClientObjectQuery
    {
        private readonly ISimpleSessionService _sessionService;

        public ClientObjectQuery(ISimpleSessionService sessionService)
        {
            _sessionService = sessionService;
        }

        /// <summary>
        /// Taken from the injected session service on each access.
        /// </summary>
        protected ISessionContext SessionContext => _sessionService.SessionContext;
        
        public Response Run(Query query, int start, int limit)
        {
            var gridParams = GetGridParams(query, start, limit);

            // The same session context is used both to build the grid and to shape the response.
            var grid = new GridData2(gridParams, SessionContext);

            return grid.GetClientObjectQueryResponse(SessionContext);
        }

        private GridParams GetGridParams(Query query, int start, int limit)
        {
            // Grouping is always turned off for these queries; sorters are copied one to one,
            // keeping their order, so the first sorter stays the primary sort key.
            var gridParams = new GridParams
            {
                PageSize = limit,
                StartRow = start,
                ForceNoGroup = true,
                SortFields = query.Sorters.Select(sorter => new SortField{ Field = sorter.Field, Direction = sorter.Direction})
                    .ToList()
            };

            // A named grid definition takes precedence, and query.Fields is then not used; without
            // a name the columns are exactly the requested fields.
            if (!string.IsNullOrEmpty(query.GridName))
            {
                gridParams.GridDefName = query.GridName;
            }
            else
            {
                gridParams.InMemoryGrid = GetInMemoryGrid(query.ObjectName, query.Fields);
            }

            if (!string.IsNullOrEmpty(query.SearchId))
            {
                // The saved search is loaded by SearchId and its stored conditions become the grid
                // search.
                var searchInfo = DataLayer.Meta.Readonly.Get<ISearchMetaData>(query.SearchId, SessionContext);

                gridParams.SearchInfo = new GridSearchInfo
                {
                    ObjectName = query.ObjectName,
                    Query = searchInfo.SearchConditions
                };

            }


            // Assigned after the saved-search block, so a non-empty keyword replaces any search
            // set from SearchId instead of adding to it.
            if (query.FullTextQuery != null && !string.IsNullOrEmpty(query.FullTextQuery.SearchKeyword))
            {
                gridParams.SearchInfo = new GridSearchInfo
                {
                    ObjectName = query.ObjectName,
                    Query = new List<SearchCondition>()
                };
                // When DoNotSortSearch is set, the grid is told not to sort the keyword results.
                gridParams.DoNotSort = query.FullTextQuery.DoNotSortSearch;
                // Table metadata is read only to supply the object's display name for the search
                // condition.
                var tableMetadata =
                    DataLayer.Meta.Readonly.Get<ITableMetaData>(query.ObjectName, SessionContext);
                // Either branch adds exactly one condition: a single "=" match of the keyword
                // against the object, or a field condition on LikeSearchField when
                // ReplaceWithLikeSearch is set.
                if (!query.FullTextQuery.ReplaceWithLikeSearch)
                {
                    //replace fulltext search to "=" search
                    gridParams.SearchInfo.Query.Add(new SearchCondition
                    {
                        ObjectId = query.ObjectName,
                        ObjectDisplay = tableMetadata.DisplayName,
                        JoinRule = "AND",
                        BracketLevel = 0,
                        Condition = "=",
                        ConditionType = SearchConditionType.Single,
                        FieldValue = query.FullTextQuery.SearchKeyword
                    });
                }
                else
                {
                    //replace fulltext search to "Like" search
                    // "->" will be changed to " Like '%xxx%'
                    gridParams.SearchInfo.Query.Add(new SearchCondition
                    {
                        ObjectId = query.ObjectName,
                        ObjectDisplay = tableMetadata.DisplayName,
                        JoinRule = "AND",
                        BracketLevel = 0,
                        Condition = "->",
                        ConditionType = SearchConditionType.Field,
                        FieldName = query.FullTextQuery.LikeSearchField,
                        FieldValue = query.FullTextQuery.SearchKeyword
                    });
                }
            }

            // Copied field by field into the DataLayer type that GridParams expects.
            if (query.DependentInfo != null)
            {
                gridParams.DependentInfo = new DataLayer.DependentInfo
                {
                    MasterObjectTableRef = query.DependentInfo.MasterObjectTableRef,
                    MasterObjectId = query.DependentInfo.MasterObjectId,
                    RelationshipTag = query.DependentInfo.RelationshipTag,
                    DependentRel2Name = query.DependentInfo.DependentRel2Name,
                };
            }

            // Each rollup relationship and its chain items are rebuilt as new R1 metadata objects,
            // keeping chain order; the list capacity is set to the incoming count.
            if (query.RollupRels != null)
            {
                gridParams.RollupRels = new List<MetaDataDefinition.Revisions.R1.RollupRelationship>(query.RollupRels.Count);
                foreach (var rollupRelationship in query.RollupRels)
                {
                    var rollupRel = new MetaDataDefinition.Revisions.R1.RollupRelationship
                                    {
                                        ChainName = rollupRelationship.ChainName,
                                        ShowByDefault = rollupRelationship.ShowByDefault,
                                        RollupChain = new List<MetaDataDefinition.Revisions.R1.RollupChainItem>()
                                    };

                    foreach (var rollupChainItem in rollupRelationship.RollupChain)
                    {
                        rollupRel.RollupChain.Add(
                                                  new MetaDataDefinition.Revisions.R1.RollupChainItem()
                                                  {
                                                      Rel2Name = rollupChainItem.Rel2Name,
                                                      RelationshipTag = rollupChainItem.RelationshipTag,
                                                      ToObjectRef = rollupChainItem.ToObjectRef
                                                  });
                    }
                    
                    gridParams.RollupRels.Add(rollupRel);
                }
            }


            // A null or empty filter list leaves BuiltInFilter unset.
            if (query.FieldFilters != null && query.FieldFilters.Any())
            {
                gridParams.BuiltInFilter = new GridBuiltInFilter
                {
                    filters = new List<GridBuiltInFilterItem>()
                };

                foreach (var filter in query.FieldFilters)
                {
                    // Each filter's type is derived from the object's field metadata, looked up by
                    // FieldName for every filter, so the field must exist on query.ObjectName's
                    // table.
                    gridParams.BuiltInFilter.Filters.Add(new GridBuiltInFilterItem
                    {
                        Comparison = filter.Op,
                        Field = filter.FieldName,
                        Value = filter.Value,
                        Type = GetFieldFilterType(DataLayer.Meta.Readonly.Get<ITableMetaData>(query.ObjectName, SessionContext).Fields[filter.FieldName])
                    });
                }
            }

            return gridParams;
        }

        /// <summary>
        /// Builds a grid definition on the fly for the table, with one column per field in the
        /// given order and no other column settings.
        /// </summary>
        private static IGridMetaData GetInMemoryGrid(string tableRef, IEnumerable<string> fields)
        {
            var gridDef = new GridMetaData
            {
                TableRef = tableRef,
                Columns = new List<GridColumnMetaData>()
            };

            foreach (var field in fields)
            {
                gridDef.Columns.Add(new GridColumnMetaData {FieldRef = field});
            }

            return gridDef;
        }

        public static string GetFieldFilterType(IFieldMetaData field)
        {
            if ((field.FieldType & FieldType.RecId) != 0)
            {
                return "string";
            }

            if ((field.FieldType & FieldType.AutoGen) != 0)
            {
                return "string";
            }

            // Types not listed fall through to default and are treated as "string"; for example
            // Int32 gives "numeric" and DateTimeOffset gives "date".
            switch (field.DataType)
            {
                case DBDataType.Date:
                case DBDataType.DateTime:
                case DBDataType.DateTimeOffset:
                return "date";
                case DBDataType.Time:
                case DBDataType.TimeSpan:
                return "time";
                case DBDataType.Byte:
                case DBDataType.Int16:
                case DBDataType.Int32:
                case DBDataType.Integer:
                case DBDataType.Int64:
                case DBDataType.UInt32:
                case DBDataType.Double:
                case DBDataType.Money:
                case DBDataType.Single:
                case DBDataType.Decimal:
                    return "numeric";
                case DBDataType.String:
                case DBDataType.Char:
                case DBDataType.Guid:
                case DBDataType.Bytes:
                case DBDataType.BinaryLargeObject:
                default:
                    return "string";
                case DBDataType.Bool:
                case DBDataType.Boolean:
                    return "boolean";
                // Text and XML blob fields cannot be filtered; a filter on one throws
                // ArgumentOutOfRangeException while the grid parameters are built.
                case DBDataType.TextBlob:
                case DBDataType.XmlBlob:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }

}
