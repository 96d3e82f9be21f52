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

		/// <summary>Makes a purchase item, with its catalog SKU, of each line (PartNumber,Quantity[,UnitPrice]) of the import's file and
		/// sets the import's ImportStatus to Success; a line whose part number is not a catalog SKU or whose quantity is not a
		/// positive number makes no items and sets Failed, with the reason in ImportMessage. Returns the items made.</summary>
		public static int ImportPurchaseData(string applicationId, string loginId, string dataImportRecId)
		{
			using (var connection = new Connection(applicationId))
			{
				var query = new Query { Connection = connection };
				query.AddTable("FRS_LM_PurchaseDataImport");
				query.AddFields("FileData");
				query.AddWhere(r => r.tf["RecId"] == (DataValue)dataImportRecId);
				var files = query.Select(r => r.tf["FileData"].GetString()).ToList();
				if (files.Count == 0)
				{
					throw new ArgumentException("No purchase data import " + dataImportRecId);
				}

				var items = new System.Collections.Generic.List<Tuple<Sku, int, decimal?>>();
				string error = null;
				var lines = (files[0] ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("PartNumber", StringComparison.OrdinalIgnoreCase)).ToList();
				for (int i = 0; i < lines.Count && error == null; i++)
				{
					var cells = lines[i].Split(',').Select(c => c.Trim()).ToArray();
					var sku = SoftwareCatalogBrokerStandIn.Match(CatalogObject.Type.Sku, new[] { new GscSearchCondition { FieldName = "PartNumber", Condition = "=", FieldValue = cells[0] } }) as Sku;
					int quantity;
					decimal price;
					if (sku == null)
						error = string.Format("Line {0}: part number '{1}' is not in the catalog", i + 1, cells[0]);
					else if (cells.Length < 2 || !int.TryParse(cells[1], out quantity) || quantity <= 0)
						error = string.Format("Line {0}: quantity of '{1}' is not a positive number", i + 1, cells[0]);
					else
						items.Add(Tuple.Create(sku, quantity, cells.Length > 2 && decimal.TryParse(cells[2], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out price) ? price : (decimal?)null));
				}
				if (error == null && items.Count == 0)
				{
					error = "The file holds no purchase lines";
				}

				foreach (var item in items.Where(i => error == null))
				{
					var insert = new Insert("FRS_LM_PurchaseItem") { Connection = connection };
					insert.SetValue("RecId", Guid.NewGuid().ToString("N").ToUpperInvariant());
					insert.SetValue("PartNumber", item.Item1.PartNumber);
					insert.SetValue("Description", item.Item1.Description);
					insert.SetValue("GscId", item.Item1.GscId);
					insert.SetValue("Quantity", item.Item2);
					insert.SetValue("UnitPrice", item.Item3);
					insert.SetValue("PurchaseDataImportLink_RecID", dataImportRecId);
					insert.SetValue("CreatedBy", loginId);
					insert.SetValue("CreatedDateTime", DateTime.UtcNow);
					insert.Execute();
				}

				var update = new Update("FRS_LM_PurchaseDataImport") { Connection = connection };
				update.SetValue("ImportStatus", error == null ? "Success" : "Failed");
				update.SetValue("ImportMessage", error ?? items.Count + " purchase items, " + items.Sum(i => i.Item2) + " licences");
				update.SetValue("LastModBy", loginId);
				update.SetValue("LastModDateTime", DateTime.UtcNow);
				update.AddWhere(r => r.tf["RecId"] == (DataValue)dataImportRecId);
				update.Execute();
				return error == null ? items.Count : 0;
			}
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
