using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SaaS.Shared;

namespace DataLayer
{
	public class DataAccess
	{
		public static readonly object DbNull = new object();

		public static readonly string[] AuditColumns = { "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime", "LastModified", "ModifiedBy" };

		private int _threshold = int.MaxValue;

		public void SetThreashold(int threshold)
		{
			_threshold = threshold > 0 ? threshold : int.MaxValue;
		}

		public XElement Get(IConnection connection, BusinessObjectDefinition bo, object objectId)
		{
			if (bo == null)
			{
				throw new ArgumentNullException(nameof(bo));
			}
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
				foreach (KeyValuePair<string, object> key in keyValues)
				{
					AddKeyWhere(query, key.Key, key.Value);
				}

				foreach (Record record in query)
				{
					return ToElement(bo, record);
				}
			}
			return null;
		}

		public static List<string> GetServiceList(ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public static List<string> GetCategoryList(ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public IEnumerable<Option<XElement>> GetDataRows(BusinessObjectDefinition bo, IConnection connection, Dictionary<string, BusinessObjectDefinition> boDefinitions)
		{
			throw new NotImplementedException();
		}

		private XElement ToElement(BusinessObjectDefinition bo, Record record)
		{
			var element = new XElement(bo.DesignerName ?? bo.TableName);
			foreach (string field in bo.FieldNameTypes.Keys.Take(_threshold))
			{
				DataValue value = record.tf[field];
				element.Add(new XElement(field, value.IsNull() ? null : Format(value.GetValue())));
			}
			return element;
		}

		/// <summary>column = value; the value stays in the expression (a DataValue is no run-time value) as its own type</summary>
		private static void AddKeyWhere(Query query, string column, object value)
		{
			if (value == null || value == DbNull)
			{
				query.AddWhere(r => r.tf[column] == (DataValue)(string)null);
			}
			else if (value is int)
			{
				int intValue = (int)value;
				query.AddWhere(r => r.tf[column] == (DataValue)intValue);
			}
			else if (value is long)
			{
				long longValue = (long)value;
				query.AddWhere(r => r.tf[column] == (DataValue)longValue);
			}
			else if (value is decimal)
			{
				decimal decimalValue = (decimal)value;
				query.AddWhere(r => r.tf[column] == (DataValue)decimalValue);
			}
			else if (value is bool)
			{
				bool boolValue = (bool)value;
				query.AddWhere(r => r.tf[column] == (DataValue)boolValue);
			}
			else if (value is DateTime)
			{
				DateTime dateValue = (DateTime)value;
				query.AddWhere(r => r.tf[column] == (DataValue)dateValue);
			}
			else
			{
				string text = Convert.ToString(value, CultureInfo.InvariantCulture);
				query.AddWhere(r => r.tf[column] == (DataValue)text);
			}
		}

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
