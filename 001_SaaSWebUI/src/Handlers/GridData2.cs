using System;
using System.Collections.Generic;
using System.Linq;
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

        public delegate bool BeforeRowAddedHandler(Record row);

        public class ColumnDef
        {
            public QueryField Field { get; set; }

            public string Header { get; set; }

            public int Width { get; set; }

            public bool GroupedBy { get; set; }

            public bool Sortable { get; set; }

            public bool WordWrap { get; set; }

            public bool Hidden { get; set; }

            public string ColumnRenderer { get; set; }

            public object StyleExpression { get; set; }

            public string FieldRef { get; set; }
        }

        private const string StandardFieldMappingPrefix = "f";

        internal readonly GridParams _gridParams;
        private readonly ISessionContext _sessionContext;

        public GridData2(GridParams gridParams, ISessionContext sessionContext)
        {
            _gridParams = gridParams ?? new GridParams();
            _sessionContext = sessionContext;
        }

        public event QueryCreatedHandler OnQueryCreated;

        public event QueryCreatedHandler OnBeforeColumnMetaDataAdded;

        public event BeforeRowAddedHandler OnBeforeRowAdded;

        public List<ColumnDef> Columns { get; } = new List<ColumnDef>();

        public List<QueryField> GridQueryFields { get; } = new List<QueryField>();

        public Dictionary<string, string> DataIndexMap { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public List<SortField> SortFields { get; } = new List<SortField>();

        public bool OpenInNewTab { get; set; }

        public string TypeSelectorField { get; set; }

        public static string GetRows(GridParams gridParams, ISessionContext sessionContext)
        {
            return new GridData2(gridParams, sessionContext).GetRows();
        }

        public static Task<string> GetRowsAsync(HttpContext httpContext, ISessionContext sessionContext)
        {
            var gridParams = new GridParams(httpContext.Request.Form, sessionContext);
            return Task.Run(() => GetRows(gridParams, sessionContext));
        }

        public static void AddSearchInfoToQuery(ISessionContext sessionContext, ObjectQuery query, ObjectTable table, GridSearchInfo searchInfo)
        {
            AddSearchInfoToQuery(sessionContext, query, table, searchInfo, false, null);
        }

        public static void AddSearchInfoToQuery(ISessionContext sessionContext, ObjectQuery query, ObjectTable table, GridSearchInfo searchInfo, bool allowPrefixSearchForNumbers, DataLayer.IPromptResolver promptResolver)
        {
            if (searchInfo?.Query == null || searchInfo.Query.Count == 0)
            {
                return;
            }

            DataLayer.MetaData.ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, table, searchInfo.Query, searchInfo.ObjectName, promptResolver, allowPrefixSearchForNumbers);
        }

        public static string GetStandardFieldMappingName(int fieldNumber)
        {
            return StandardFieldMappingPrefix + fieldNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public ObjectQuery GetObjectQuery()
        {
            throw new NotImplementedException();
        }

        public string GetRows()
        {
            throw new NotImplementedException();
        }

        public int GetCount()
        {
            throw new NotImplementedException();
        }

        public string GetEmptyPagingQueryResponse()
        {
            return JsonConvert.SerializeObject(new { total = 0, rows = new object[0] });
        }

        public void WriteResponse(IPagingQueryResponse response, System.IO.TextWriter writer)
        {
            var rows = new List<Dictionary<string, object>>();
            int fieldCount = response.GetFieldCount();
            foreach (Record record in response)
            {
                var row = new Dictionary<string, object>();
                for (int i = 0; i < fieldCount; i++)
                {
                    row[GetStandardFieldMappingName(i)] = record[response.GetQueryFieldName(i)].GetValue();
                }
                rows.Add(row);
            }

            writer.Write(JsonConvert.SerializeObject(new { total = response.TotalRows, rows }));
        }

        public PagingQuery BuildPagingQuery(IConnection connection)
        {
            throw new NotImplementedException();
        }

        public void SyncExternalDataIfNeeded(ISessionContext sessionContext, IConnection connection)
        {
        }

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
            throw new NotImplementedException();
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
            return OnBeforeRowAdded == null || OnBeforeRowAdded.GetInvocationList().Cast<BeforeRowAddedHandler>().All(h => h(row));
        }
    }
}
