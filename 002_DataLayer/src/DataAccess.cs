/*
 * Reads business-object rows through Query and turns each one into an XElement named after the
 * object, with one child per field and an Id taken from the key values. Get filters on key
 * columns, using the same path for a single id and for a key dictionary, and returns the first
 * matching row or null. GetDataRows adds filter and subtype conditions and wraps every row in
 * Just. ToElement and Format build the elements, and the field cap set by SetThreashold limits how
 * many fields each element gets. GetServiceList and GetCategoryList return distinct non-empty
 * Incident column values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SaaS.Shared;
using SaaS.StandardizedMetadata;

namespace DataLayer
{
	public class DataAccess
	{
		/// <summary>
		/// Sentinel a caller can pass as a key value; the key filter treats it the same as null.
		/// </summary>
		public static readonly object DbNull = new object();

		public static readonly string[] AuditColumns = { "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime", "LastModified", "ModifiedBy" };

		/// <summary>
		/// Limits the number of fields ToElement writes per row; int.MaxValue means there is no
		/// limit.
		/// </summary>
		private int _threshold = int.MaxValue;

		public void SetThreashold(int threshold)
		{
			// Zero or a negative value removes the limit, so SetThreashold(0) restores
			// int.MaxValue.
			_threshold = threshold > 0 ? threshold : int.MaxValue;
		}

		public XElement Get(IConnection connection, BusinessObjectDefinition bo, object objectId)
		{
			if (bo == null)
			{
				throw new ArgumentNullException(nameof(bo));
			}
			// A single id becomes a one-entry key dictionary on PkField, so both overloads share
			// one query path.
			return Get(connection, bo, new Dictionary<string, object> { { bo.PkField, objectId } });
		}

		public XElement Get(IConnection connection, BusinessObjectDefinition bo, Dictionary<string, object> keyValues)
		{
			if (bo == null)
			{
				throw new ArgumentNullException(nameof(bo));
			}

			using (var query = new Query { Connection = connection })
			{
				query.AddTable(bo.TableName);
				query.AddFields(bo.FieldNameTypes.Keys.ToArray());
				// Each key adds its own where clause; an empty dictionary adds none, and the first
				// row of the table is returned.
				foreach (KeyValuePair<string, object> key in keyValues)
				{
					string column = key.Key;
					// the value goes into the expression as a cast, which the query turns into a parameter
					string value = key.Value == null || key.Value == DbNull ? null : Convert.ToString(key.Value, CultureInfo.InvariantCulture);
					query.AddWhere(r => r.tf[column] == (DataValue)value);
				}

				// Only the first record is used; returning inside the loop still disposes the
				// query through the using block.
				foreach (Record record in query)
				{
					return ToElement(bo, record);
				}
			}
			return null;
		}

		public static List<string> GetServiceList(ISessionContext sessionContext)
		{
			return GetTicketValues("Service", sessionContext);
		}

		public static List<string> GetCategoryList(ISessionContext sessionContext)
		{
			return GetTicketValues("Category", sessionContext);
		}

		// the distinct values that the tickets (incidents) hold in a field, in order: what ticket classification may suggest
		private static List<string> GetTicketValues(string field, ISessionContext sessionContext)
		{
			using (var connection = new Connection(sessionContext))
			using (var query = new Query { Connection = connection, Distinct = true })
			{
				query.AddTable("Incident");
				query.AddFields(field);
				query.AddWhere(r => r.tf[field] != null && r.tf[field] != "");
				query.AddOrderBy(r => r.tf[field]);
				return query.Select(r => r.tf[field].GetString()).ToList();
			}
		}

		// the rows of a business object, one element each; a filtered one (attachments, links) keeps the rows whose filter
		// field holds one of its values, a subtype the rows of its type
		public IEnumerable<Option<XElement>> GetDataRows(BusinessObjectDefinition bo, IConnection connection, Dictionary<string, BusinessObjectDefinition> boDefinitions)
		{
			var rows = new List<Option<XElement>>();
			// A null filter list counts as empty, which yields no rows; filterValues stays null
			// only when the object has no filter.
			List<string> filterValues = bo.HasFilter ? bo.Filters.Value ?? new List<string>() : null;
			// With no fields, or a filter that allows no values, there is nothing to select, so
			// the empty list returns without querying.
			if (bo.FieldNameTypes.Count == 0 || (filterValues != null && filterValues.Count == 0))
			{
				return rows;
			}

			using (var query = new Query { Connection = connection })
			{
				query.AddTable(bo.TableName);
				query.AddFields(bo.FieldNameTypes.Keys.ToArray());
				if (filterValues != null)
				{
					string filterField = bo.Filters.Key;
					query.AddWhere(r => SQLFunctions.In(r.tf[filterField], filterValues));
				}
				// Without a TypeSelector the subtype condition is skipped, and the subtype then
				// receives every row of the table.
				if (bo.SubType && !string.IsNullOrEmpty(bo.TypeSelector))
				{
					string typeSelector = bo.TypeSelector, subTypeName = bo.SubTypeName;
					query.AddWhere(r => r.tf[typeSelector] == subTypeName);
				}
				foreach (Record record in query)
				{
					rows.Add(new Just<XElement>(ToElement(bo, record)));
				}
			}
			return rows;
		}

		private XElement ToElement(BusinessObjectDefinition bo, Record record)
		{
			// The element is named after the designer name, or the table name when that is null.
			var element = new XElement(bo.DesignerName ?? bo.TableName);
			// Take(_threshold) keeps the first fields in dictionary order; a null column gives an
			// empty child element.
			foreach (string field in bo.FieldNameTypes.Keys.Take(_threshold))
			{
				DataValue value = record.tf[field];
				element.Add(new XElement(field, value.IsNull() ? null : Format(value.GetValue())));
			}
			// the row's Id is its key (the values of a composite key joined as the data updater splits them)
			return bo.PrimaryKey.Count == 0 ? element : element.Id(string.Join(" / ", bo.PrimaryKey.Select(k => Format(record.tf[k.Key].GetValue()))));
		}

		/// <summary>
		/// Turns a value into invariant text: DateTime uses the round-trip "o" format, bool becomes
		/// lower-case true or false rather than True or False, and anything else goes through
		/// Convert.ToString, which turns null into an empty string.
		/// </summary>
		private static string Format(object value)
		{
			if (value is DateTime)
			{
				return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
			}
			if (value is bool)
			{
				return (bool)value ? "true" : "false";
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
