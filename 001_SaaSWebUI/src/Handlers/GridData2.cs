/*
 * Turns a grid definition plus the request's grid parameters into an object query, runs it one
 * page at a time and returns the rows as JSON. GetObjectQuery does the core work. It resolves the
 * grid, which is cached after the first lookup, then adds joins, columns, the record key and extra
 * fields, then every kind of condition and the sort order. On every call it rebuilds Columns,
 * GridQueryFields, DataIndexMap and SortFields. BuildPagingQuery wraps that query in one page, and
 * GetRows and GetCount run it on their own connection. Row values are keyed f0, f1, … by their
 * position in GridQueryFields, and three events let callers extend the query or drop rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace SaaS.WebUI.Handlers
{
    public class GridData2
    {
        public delegate void QueryCreatedHandler(ObjectQuery query);

        /// <summary>
        /// Returning false drops the row from GetRows. A row is kept only when every subscribed
        /// handler returns true.
        /// </summary>
        public delegate bool BeforeRowAddedHandler(Record row);

        /// <summary>
        /// One visible grid column as GetObjectQuery builds it from the grid metadata. Field is the
        /// ObjectField that the column's FieldRef resolved to.
        /// </summary>
        public class ColumnDef
        {
            public QueryField Field { get; set; }

            public string Header { get; set; }

            public int Width { get; set; }

            /// <summary>
            /// False when the column is marked as not groupable or the parameters force no
            /// grouping.
            /// </summary>
            public bool GroupedBy { get; set; }

            public bool Sortable { get; set; }

            public bool WordWrap { get; set; }

            public bool Hidden { get; set; }

            public string ColumnRenderer { get; set; }

            public object StyleExpression { get; set; }

            public string FieldRef { get; set; }
        }

        /// <summary>
        /// Prefix of the row keys that values are sent under, followed by the field's index.
        /// </summary>
        private const string StandardFieldMappingPrefix = "f";

        internal readonly GridParams _gridParams;
        private readonly ISessionContext _sessionContext;

        public GridData2(GridParams gridParams, ISessionContext sessionContext)
        {
            // A null parameter object is replaced by default GridParams, so _gridParams is never
            // null.
            _gridParams = gridParams ?? new GridParams();
            _sessionContext = sessionContext;
        }

        /// <summary>
        /// Raised last by GetObjectQuery, after conditions and sorting, so handlers see the
        /// finished query.
        /// </summary>
        public event QueryCreatedHandler OnQueryCreated;

        /// <summary>
        /// Raised after the grid's joins and OnBeforeQuery, but before any column field is added.
        /// </summary>
        public event QueryCreatedHandler OnBeforeColumnMetaDataAdded;

        public event BeforeRowAddedHandler OnBeforeRowAdded;

        /// <summary>
        /// Refilled by every GetObjectQuery call. Callers such as the export read it after building
        /// the query.
        /// </summary>
        public List<ColumnDef> Columns { get; } = new List<ColumnDef>();

        /// <summary>
        /// Fields in the order their values appear in a row. A field's index here is its fN key,
        /// and every entry is unique by query name.
        /// </summary>
        public List<QueryField> GridQueryFields { get; } = new List<QueryField>();

        /// <summary>
        /// Maps a field's query name to the field reference it was added under, ignoring case.
        /// AddGridField also uses it to keep duplicates out.
        /// </summary>
        public Dictionary<string, string> DataIndexMap { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The sort order actually applied, with directions normalized to "ASC" or "DESC".
        /// </summary>
        public List<SortField> SortFields { get; } = new List<SortField>();

        public bool OpenInNewTab { get; set; }

        public string TypeSelectorField { get; set; }

        public static string GetRows(GridParams gridParams, ISessionContext sessionContext)
        {
            return new GridData2(gridParams, sessionContext).GetRows();
        }

        /// <summary>
        /// The grid parameters are read from the posted form on the calling thread. The task then
        /// writes the JSON to the response and also returns it.
        /// </summary>
        public static Task<string> GetRowsAsync(HttpContext httpContext, ISessionContext sessionContext)
        {
            // the grid's parameters come posted as a form; the rows are the request's answer
            System.Web.HttpContext webContext = SaaS.WebUI.Context.ContextConverter.Convert(httpContext);
            var gridParams = new GridParams(webContext.Request.Form, sessionContext);
            return Task.Run(() =>
            {
                string rows = GetRows(gridParams, sessionContext);
                webContext.Response.Write(rows);
                return rows;
            });
        }

        /// <summary>
        /// Same as the full overload, but with no prefix search for numbers and no prompt resolver.
        /// </summary>
        public static void AddSearchInfoToQuery(ISessionContext sessionContext, ObjectQuery query, ObjectTable table, GridSearchInfo searchInfo)
        {
            AddSearchInfoToQuery(sessionContext, query, table, searchInfo, false, null);
        }

        public static void AddSearchInfoToQuery(ISessionContext sessionContext, ObjectQuery query, ObjectTable table, GridSearchInfo searchInfo, bool allowPrefixSearchForNumbers, DataLayer.IPromptResolver promptResolver)
        {
            // A null search, or one without conditions, leaves the query unchanged.
            if (searchInfo?.Query == null || searchInfo.Query.Count == 0)
            {
                return;
            }

            DataLayer.MetaData.ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, table, searchInfo.Query, searchInfo.ObjectName, promptResolver, allowPrefixSearchForNumbers);
        }

        public static string GetStandardFieldMappingName(int fieldNumber)
        {
            // Uses the invariant culture, so 3 always gives "f3".
            return StandardFieldMappingPrefix + fieldNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public ObjectQuery GetObjectQuery()
        {
            IGridMetaData grid = GetGrid();
            // the session's connection, not opened: who runs the query gives it an open one; the thumbnail's sample records read its time zone
            var query = new ObjectQuery(_sessionContext, new Connection(_sessionContext, Connection.State.Closed));
            // The grid's own table is the main table that joins, search conditions and the primary
            // key refer to.
            ObjectTable table = query.AddTable(grid.TableRef);
            // A join with no left key attaches to the main table. Otherwise it attaches to a table
            // found by key, which must already be in the query, so a join that builds on another
            // has to come after it.
            foreach (JoinMetaData join in grid.Joins ?? new List<JoinMetaData>())
                query.AddJoin(join.RightTableKey, join.RightTableRef, string.IsNullOrEmpty(join.LeftTableKey) ? table : query.FindObjectTable(join.LeftTableKey), join.JoinKind, join.Condition);
            // The parameters' own hook sees the query and main table before anything else is
            // added.
            _gridParams.OnBeforeQuery?.Invoke(query, table);
            // the grid's joins first: the handlers join more tables from them before the columns and added fields are taken
            RaiseBeforeColumnMetaDataAdded(query);

            // Clearing prevents a second call from duplicating columns, fields, mappings or sorts.
            Columns.Clear();
            GridQueryFields.Clear();
            DataIndexMap.Clear();
            SortFields.Clear();

            foreach (IGridColumnMetaData column in grid.Columns ?? new List<IGridColumnMetaData>())
            {
                // A column without a field reference is left out of both Columns and the row data.
                if (string.IsNullOrEmpty(column.FieldRef))
                    continue;
                ObjectField field = query.FindOrAddField(column.FieldRef);
                Columns.Add(new ColumnDef
                {
                    Field = field,
                    FieldRef = column.FieldRef,
                    Header = column.Header ?? column.Name,
                    Width = column.Width,
                    GroupedBy = !column.NotGroupedBy && !_gridParams.ForceNoGroup,
                    Sortable = !column.NotSortable,
                    WordWrap = column.WordWrap,
                    ColumnRenderer = column.ColumnRenderer,
                    StyleExpression = column.StyleExpression
                });
                // When two columns resolve to the same query field, both appear in Columns but the
                // value is sent only once.
                AddGridField(field, column.FieldRef);
            }

            // The record id always travels with the row, so that a row opens its record.
            AddGridField(query.FindOrAddField(table.Table.PrimaryKeyFieldRef), table.Table.PrimaryKeyFieldRef);
            // Extra fields requested by the caller travel with each row but get no visible column.
            foreach (string fieldRef in _gridParams.AddFields ?? new List<string>())
                AddGridField(query.FindOrAddField(fieldRef), fieldRef);

            query.AddWhere(grid.Condition);

            // An unknown saved-search id is skipped without an error.
            if (!string.IsNullOrEmpty(_gridParams.SavedSearchId))
            {
                var search = Meta.Readonly.Get<ISearchMetaData>(_gridParams.SavedSearchId, _sessionContext);
                if (search != null)
                    AddSearchInfoToQuery(_sessionContext, query, table, new GridSearchInfo { ObjectName = grid.TableRef, Query = search.SearchConditions });
            }
            AddSearchInfoToQuery(_sessionContext, query, table, _gridParams.SearchInfo);
            // The conditions are combined in this order: the grid's own, the saved search, the
            // request's search, the dependent-form link, the built-in filters and the excluded
            // ids.
            if (_gridParams.DependentInfo != null)
                FormData.AddDependentWhere(_gridParams.DependentInfo, query, _sessionContext);
            foreach (GridBuiltInFilterItem filter in _gridParams.BuiltInFilter?.Filters ?? new List<GridBuiltInFilterItem>())
                AddBuiltInFilter(query, table, filter);

            if (_gridParams.ExcludeObjectIds != null && _gridParams.ExcludeObjectIds.Count > 0)
            {
                // The listed ids are excluded by a NOT IN on the main table's primary key.
                string[] excluded = _gridParams.ExcludeObjectIds.ToArray();
                string keyRef = table.Table.PrimaryKeyFieldRef;
                query.AddWhere(r => !SQLFunctions.In(r.of[table, keyRef], excluded));
            }

            // Sorting comes after the fields are registered, because AddSorting looks column names
            // up in DataIndexMap.
            AddSorting(query, grid);
            RaiseQueryCreated(query);
            return query;
        }

        /// <summary>
        /// Returns JSON with total, fields, rows and metaData. For example, with columns Name and
        /// Status plus the record key, each row is {"f0":…,"f1":…,"f2":…}, and fields pairs each fN
        /// with its field reference.
        /// </summary>
        public string GetRows()
        {
            using (var connection = new Connection(_sessionContext))
            using (PagingQuery query = BuildPagingQuery(connection))
            {
                // A null paging query gives the short response with a total of 0 and no rows.
                if (query == null)
                    return GetEmptyPagingQueryResponse();

                SyncExternalDataIfNeeded(_sessionContext, connection);
                // the total is read before the rows, as the paging query's reader ends with them
                long total = query.TotalRows;
                // The total is already held at this point, so a row dropped by OnBeforeRowAdded
                // lowers numberRows but not total.
                var rows = new List<Dictionary<string, object>>();
                foreach (Record record in query)
                {
                    if (!RaiseBeforeRowAdded(record))
                        continue;
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < GridQueryFields.Count; i++)
                    {
                        QueryField field = GridQueryFields[i];
                        row[GetJsFieldName(field, i)] = record.of[field].GetValue();
                    }
                    rows.Add(row);
                }

                // Every field in GridQueryFields was added to DataIndexMap together with it, so
                // this lookup always finds an entry.
                var fields = GridQueryFields.Select((f, i) => new { name = GetJsFieldName(f, i), mapping = DataIndexMap[f.GetQueryName()] }).ToList();
                // the grid's callers read each field's row key (mapping) by its field reference (name) and the paging from metaData
                var metaData = new
                {
                    fields = fields.Select(f => new { name = f.mapping, mapping = f.name }),
                    pagingInfo = new { startRow = Math.Max(0, _gridParams.StartRow), pageSize = _gridParams.PageSize, numberRows = rows.Count, totalRows = total, pagingRows = total }
                };
                // In metaData, startRow is clamped the same way as the page's own start, so a
                // request for -5 reports 0.
                return JsonConvert.SerializeObject(new { total, fields, rows, metaData });
            }
        }

        /// <summary>
        /// Builds the whole query but reads only its total. The count is cast to int, and a null
        /// paging query counts as 0.
        /// </summary>
        public int GetCount()
        {
            using (var connection = new Connection(_sessionContext))
            using (PagingQuery query = BuildPagingQuery(connection))
            {
                return query == null ? 0 : (int)query.TotalRows;
            }
        }

        public string GetEmptyPagingQueryResponse()
        {
            return JsonConvert.SerializeObject(new { total = 0, rows = new object[0] });
        }

        /// <summary>
        /// Serializes any paging response by field position (f0, f1, …), turning null DataValues
        /// into JSON null. It does not rely on Columns or DataIndexMap.
        /// </summary>
        public void WriteResponse(IPagingQueryResponse response, System.IO.TextWriter writer)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (Record record in response)
            {
                var row = new Dictionary<string, object>();
                for (int i = 0; i < record.GetFieldCount(); i++)
                {
                    DataValue value = record[record.GetQueryFieldName(i)];
                    row[GetStandardFieldMappingName(i)] = value.IsNull() ? null : value.GetValue();
                }
                rows.Add(row);
            }

            writer.Write(JsonConvert.SerializeObject(new { total = response.TotalRows, rows }));
        }

        public PagingQuery BuildPagingQuery(IConnection connection)
        {
            ObjectQuery objectQuery = GetObjectQuery();
            objectQuery.Connection = connection;
            // A page size of 0 or less falls back to the grid's default size.
            int pageSize = _gridParams.PageSize > 0 ? _gridParams.PageSize : GetDefaultPageSize(GetGrid());
            // A negative start row is treated as 0. The connection is set on both queries before
            // the caller runs either one.
            PagingQuery query = objectQuery.BuildPagingQuery(Math.Max(0, _gridParams.StartRow), pageSize);
            query.Connection = connection;
            return query;
        }

        public void SyncExternalDataIfNeeded(ISessionContext sessionContext, IConnection connection)
        {
        }

        /// <summary>
        /// The key depends only on fieldIndex; the field argument does not change it.
        /// </summary>
        public string GetJsFieldName(QueryField field, int fieldIndex)
        {
            return GetStandardFieldMappingName(fieldIndex);
        }

        public string TypeToJsType(Type type)
        {
            if (type == null)
            {
                return "auto";
            }

            // Nullable types are unwrapped first, so int? maps to "int". Types such as Guid fall
            // under the default case and map to "auto", as does null.
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            switch (Type.GetTypeCode(underlying))
            {
                case TypeCode.Boolean:
                    return "boolean";
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return "int";
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return "float";
                case TypeCode.DateTime:
                    return "date";
                case TypeCode.String:
                case TypeCode.Char:
                    return "string";
                default:
                    return "auto";
            }
        }

        public IFieldMetaData GetField(ColumnDef column, ISessionContext sessionContext)
        {
            // Throws ArgumentException when the column is null or its Field is not a
            // business-object field.
            var objectField = column?.Field as ObjectField;
            if (objectField == null)
                throw new ArgumentException(S._E("Grid column {0} is not a field of a business object.", column?.FieldRef).ToString());
            return objectField.Field;
        }

        private IGridMetaData _grid;

        /// <summary>
        /// Uses the parameters' in-memory grid first, then the named grid definition. It throws
        /// when neither yields a grid. The result is cached for the life of the instance.
        /// </summary>
        private IGridMetaData GetGrid()
        {
            if (_grid != null)
                return _grid;
            _grid = _gridParams.InMemoryGrid;
            if (_grid == null && !string.IsNullOrEmpty(_gridParams.GridDefName))
                _grid = Meta.Readonly.Get<IGridMetaData>(_gridParams.GridDefName, _sessionContext);
            if (_grid == null)
                throw new ArgumentException(S._E("Grid {0} does not exist.", _gridParams.GridDefName).ToString());
            return _grid;
        }

        private static int GetDefaultPageSize(IGridMetaData grid)
        {
            // For example, with no workspace default and MaxRows 200 the size is 200. With neither
            // set it is 50.
            int size = grid.DefaultPageSize?.Workspace ?? 0;
            if (size <= 0)
                size = grid.MaxRows;
            return size > 0 ? size : 50;
        }

        private void AddGridField(ObjectField field, string fieldRef)
        {
            // The first field reference registered for a query name wins, and later duplicates are
            // ignored.
            string queryName = field.GetQueryName();
            if (DataIndexMap.ContainsKey(queryName))
                return;
            DataIndexMap[queryName] = fieldRef;
            GridQueryFields.Add(field);
        }

        // An Ext JS grid filter item: a string contains its value, "in" takes a comma list, date/time/numeric compare eq/lt/gt ("eq" on a date is that day), boolean eq.
        private static void AddBuiltInFilter(ObjectQuery query, ObjectTable table, GridBuiltInFilterItem filter)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            string fieldRef = filter.Field, text = Convert.ToString(filter.Value, culture);
            // Only "in" is matched ignoring case. The other comparisons and types must be
            // lowercase exactly as written. "in" also takes precedence over the value's type.
            if (string.Equals(filter.Comparison, "in", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "a, b ,c" becomes the list a, b, c.
                string[] list = text.Split(',').Select(v => v.Trim()).ToArray();
                query.AddWhere(r => SQLFunctions.In(r.of[table, fieldRef], list));
                return;
            }
            if (filter.Type == "string")
            {
                // A string filter matches anywhere in the field, for example "%net%" for "net".
                query.AddWhere(r => SQLFunctions.Like(r.of[table, fieldRef], (DataValue)("%" + text + "%")));
                return;
            }
            // typed constants turned into DataValues as SearchConditionParser.BuildSimpleFieldEqualExpression does
            object typed = filter.Type == "numeric" ? Convert.ToDecimal(text, culture) : filter.Type == "date" ? Convert.ToDateTime(text, culture)
                : filter.Type == "boolean" ? Convert.ToBoolean(text) : (object)text;
            // Numeric text becomes a decimal, date text a DateTime and boolean text goes through
            // Convert.ToBoolean; any other type stays text. Text that does not convert throws
            // there. Each constant is then converted to DataValue so it can be compared with the
            // field.
            Func<object, Expression> constant = v => Expression.Convert(Expression.Constant(v), typeof(DataValue));
            // Supplies both the field access r.of[table, fieldRef] and its parameter r, which the
            // finished lambda reuses.
            Expression<Func<Record, DataValue>> field = r => r.of[table, fieldRef];
            // Any comparison other than lt or gt means equality. On a date, equality spans the
            // whole day: a value of day D becomes >= D and < D + 1 day.
            Expression where = filter.Comparison == "lt" ? Expression.LessThan(field.Body, constant(typed))
                : filter.Comparison == "gt" ? Expression.GreaterThan(field.Body, constant(typed))
                : filter.Type == "date" ? Expression.AndAlso(Expression.GreaterThanOrEqual(field.Body, constant(typed)),
                    Expression.LessThan(field.Body, constant(((DateTime)typed).AddDays(1))))
                : Expression.Equal(field.Body, constant(typed));
            query.AddWhere(Expression.Lambda<Func<Record, bool>>(where, field.Parameters));
        }

        private void AddSorting(ObjectQuery query, IGridMetaData grid)
        {
            if (_gridParams.DoNotSort)
                return;

            var sorts = new List<SortField>();
            // The first source found wins: the request's sort list, then its single sort field,
            // then the grid's default sort list, then its single default field. DoNotSort skips
            // all of them.
            if (_gridParams.SortFields != null && _gridParams.SortFields.Count > 0)
                sorts.AddRange(_gridParams.SortFields);
            else if (!string.IsNullOrEmpty(_gridParams.SortField))
                sorts.Add(new SortField { Field = _gridParams.SortField, Direction = _gridParams.SortDirection });
            else if (grid.DefaultSortFields != null && grid.DefaultSortFields.Count > 0)
                sorts.AddRange(grid.DefaultSortFields.Where(f => f.Field != null).Select(f => new SortField
                {
                    Field = f.Field.FieldRef,
                    Direction = f.Direction.ToString().StartsWith("Desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC"
                }));
            else if (!string.IsNullOrEmpty(grid.DefaultSortField))
                sorts.Add(new SortField { Field = grid.DefaultSortField, Direction = grid.DefaultSortDir });

            foreach (SortField sort in sorts)
            {
                // The client names a column by its model name (the grid's field reference).
                string fieldRef = DataIndexMap.Where(kv => string.Equals(kv.Value, sort.Field, StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Value).FirstOrDefault() ?? sort.Field;
                // The sort field is added to the query if it is missing, so a column that is not
                // shown can still order the rows.
                ObjectField field = query.FindOrAddField(fieldRef);
                // Anything other than "DESC", in any letter case, including null, sorts ascending.
                var direction = string.Equals(sort.Direction, "DESC", StringComparison.OrdinalIgnoreCase)
                    ? MetaDataDefinition.OrderByDirection.Descending
                    : MetaDataDefinition.OrderByDirection.Ascending;
                query.AddFieldOrder(field, direction);
                SortFields.Add(new SortField { Field = fieldRef, Direction = direction == MetaDataDefinition.OrderByDirection.Descending ? "DESC" : "ASC" });
            }
        }

        protected void RaiseQueryCreated(ObjectQuery query)
        {
            OnQueryCreated?.Invoke(query);
        }

        protected void RaiseBeforeColumnMetaDataAdded(ObjectQuery query)
        {
            OnBeforeColumnMetaDataAdded?.Invoke(query);
        }

        protected bool RaiseBeforeRowAdded(Record row)
        {
            // Returns true when there are no handlers. All stops at the first handler that returns
            // false, so later handlers are not called for that row.
            return OnBeforeRowAdded == null || OnBeforeRowAdded.GetInvocationList().Cast<BeforeRowAddedHandler>().All(h => h(row));
        }
    }
}
