// Stands in for the queued actions of the Global Software Catalog broker: the broker takes a tenant's request, and
// brings the tenant's catalog records up to date from the catalog (the values the catalog owns, by GscId), or finds the
// catalog object that matches a record made by hand and marks the record with its GscId. Here the work is done at once,
// on the tenant database named by the request.
using System;
using System.Linq;
using DataLayer;
using DataLayer.Catalog;

namespace SoftwareCatalogBroker
{
	public static class QueuedCatalogActionsStandIn
	{
		/// <summary>Updates every record of the tenant that carries one of the results' GscIds with the catalog's values; returns the records updated.</summary>
		public static int VerifyObjectGraph(CatalogSearchResult[] searchResults, string applicationId)
		{
			int updated = 0;
			foreach (var obj in (searchResults ?? new CatalogSearchResult[0]).Where(r => r != null).SelectMany(r => r.ResultSet))
			{
				var type = SoftwareCatalogBrokerStandIn.TypeOf(obj);
				var current = SoftwareCatalogBrokerStandIn.Find(type, obj.GscId);
				if (current != null)
				{
					updated += Write(applicationId, type, current, "GscId", current.GscId);
				}
			}
			return updated;
		}

		/// <summary>Marks the record with the GscId and values of the catalog object its unique values match; false when none matches.</summary>
		public static bool MatchRecord(CatalogObject.Type type, string recId, GscSearchCondition[] uniqueSearchConditions, string applicationId)
		{
			var match = SoftwareCatalogBrokerStandIn.Match(type, uniqueSearchConditions);
			return match != null && Write(applicationId, type, match, "RecId", recId) > 0;
		}

		private static int Write(string applicationId, CatalogObject.Type type, IGscCatalogObject catalogObject, string keyField, string key)
		{
			string tableName = CatalogObject.GetTableRefFromType(type).TrimEnd('#');
			using (var connection = new Connection(applicationId))
			{
				var update = new Update(tableName) { Connection = connection };
				foreach (var value in catalogObject.CmdbValues)
				{
					update.SetValue(value.Key, value.Value);
				}
				update.SetValue("LastModBy", "GscBroker");
				update.SetValue("LastModDateTime", DateTime.UtcNow);
				update.AddWhere(r => r.tf[keyField] == (DataValue)key);
				return update.Execute();
			}
		}
	}
}
