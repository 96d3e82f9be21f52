// Stands in for the entitlement service, the outside server that answers a paged catalog search by merging the tenant's own catalog records with the Global Software Catalog's objects.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DataLayer;
using DataLayer.Catalog;
using SaaS.LM;

namespace SoftwareCatalogBroker
{
	public static class EntitlementServiceStandIn
	{
		/// <summary>The page of the tenant's records of the request's kind that meet its conditions (from CmdbStartRecord), then of the catalog's objects
		/// that meet them and that the tenant does not hold yet (from GscStartRecord), PageSize rows at most.</summary>
		public static CatalogPagingQueryResult GetCatalogPagingQueryResult(string tenantId, string userName, CatalogPagingQueryRequest request)
		{
			string tableRef = CatalogObject.GetTableRefFromType(request.Type);
			var catalog = SoftwareCatalogBrokerStandIn.All(request.Type).Select(o => o.CmdbValues.ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase)).ToList();
			if (tableRef == null || catalog.Count == 0)
			{
				return new CatalogPagingQueryResult { Error = "The catalog has no objects of type " + request.Type };
			}

			// the service signs in to the tenant as its internal login, which has the tenant's administrator role
			var info = new SessionInfo(tenantId, "", userName, new MetaDataDefinition.SecondaryKeyInfo());
			var session = new SaaS.WebUI.SessionContext(info);
			info.KeyInfo.Role = DataLayer.Security.SecurityAdministration.GetAdminRoleName(session, userName)?.Name;
			var query = new ObjectQuery(session);
			ObjectTable table = query.AddTable(tableRef);
			var fields = new[] { "RecId" }.Concat(catalog[0].Keys.Where(k => table.Table.Fields.ContainsKey(k))).ToArray();
			query.AddFields(table.TableKey, fields);
			var dataTable = new DataTable();
			foreach (var f in fields)
				dataTable.Columns.Add(f, typeof(object));
			var tenant = new List<Dictionary<string, object>>();
			using (query.Connection = new Connection(tenantId))
			{
				foreach (Record r in query)
					tenant.Add(fields.ToDictionary(f => f, f => r.of[table, f].IsNull() ? null : r.of[table, f].GetValue(), StringComparer.OrdinalIgnoreCase));
			}

			var conditions = request.GscSearchConditions ?? new List<GscSearchCondition>();
			Func<Dictionary<string, object>, bool> meets = row => conditions.All(c => Meets(row, c));
			var cmdb = tenant.Where(meets).ToList();
			var held = new HashSet<string>(tenant.Select(t => Convert.ToString(t["GscId"])), StringComparer.OrdinalIgnoreCase);
			var gsc = catalog.Where(o => !held.Contains(Convert.ToString(o["GscId"]))).Where(meets).ToList();
			int pageSize = Math.Max(1, request.Pagination?.PageSize ?? 1);
			var page = cmdb.Skip(request.CmdbStartRecord).Concat(gsc.Skip(request.GscStartRecord)).Take(pageSize).ToList();
			foreach (var row in page)
				dataTable.Rows.Add(fields.Select(f => row.TryGetValue(f, out var v) ? v ?? DBNull.Value : DBNull.Value).ToArray());

			var result = new CatalogPagingQueryResult
			{
				IsSuccess = true, StartRow = request.CmdbStartRecord + request.GscStartRecord + 1, TotalRows = cmdb.Count + gsc.Count,
				TotalRowsForDisplay = cmdb.Count + gsc.Count, RequestedRows = pageSize, FieldNames = fields.ToList(),
				FieldDefs = fields.Select(f => table.Table.Fields[f]).ToList(), FieldTypes = fields.Select(f => typeof(object)).ToList()
			};
			result.Records.AddRange(new DataTablePagingQuery(query, () => dataTable, 1, pageSize));
			return result;
		}

		private static bool Meets(Dictionary<string, object> row, GscSearchCondition c)
		{
			string value = row.TryGetValue(c.FieldName ?? "", out var v) ? Convert.ToString(v) ?? "" : "";
			string wanted = Convert.ToString(c.FieldValue) ?? "";
			switch (c.Condition)
			{
				case "!=": return !string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
				case "{}":
				case "{{}}": return value.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
				default: return string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
			}
		}
	}
}
