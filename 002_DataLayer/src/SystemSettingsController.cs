/*
 * Stores settings as name/value rows grouped by category in one table. Values are written as JSON
 * and read back through Decode. Get reads a whole category into a dictionary whose names ignore
 * case. The single-name Get reads the same full category and picks one entry. Update first tries
 * to change the existing row and inserts a new one only when no row changed. Writing null stores a
 * null Value, which reads back as null.
 */
using System;
using System.Collections.Generic;
using JsonReadWrite;
using Newtonsoft.Json.Linq;

namespace DataLayer
{
	public static class SystemSettingsController
	{
		private const string TableName = "Bradalin_SystemSetting";

		public static Dictionary<string, object> Get(IConnection connection, string category)
		{
			// Names ignore case, so "Timeout" and "timeout" refer to the same entry.
			var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(TableName);
				query.AddFields("Name", "Value");
				query.AddWhere(r => r.tf["Category"] == (DataValue)category);
				foreach (Record record in query)
				{
					// If two rows differ only in case, the later one overwrites the earlier. A
					// null Value decodes to null.
					result[record.tf["Name"].GetString()] = Decode(record.tf["Value"].IsNull() ? null : record.tf["Value"].GetString());
				}
			}
			return result;
		}

		public static object Get(IConnection connection, string category, string name)
		{
			object value;
			// A missing name returns null, the same as a stored null.
			return Get(connection, category).TryGetValue(name, out value) ? value : null;
		}

		public static void Update(ISessionContext sessionContext, ChangeLogState changeLogState, string category, string name, object value, bool completeChange = true)
		{
			// A new connection is opened for this single write and disposed afterwards.
			using (var connection = new Connection(sessionContext))
			{
				Update(connection, category, name, value);
			}
		}

		public static void Update(IConnection connection, string category, string name, object value)
		{
			string encoded = value == null ? null : JsonObject.ObjectToJson(value);

			int updated;
			using (var update = new Update(TableName) { Connection = connection })
			{
				update.SetValue("Value", encoded);
				update.AddWhere(r => r.tf["Category"] == (DataValue)category && r.tf["Name"] == (DataValue)name);
				updated = update.Execute();
			}

			// No row changed, so the setting did not exist yet and is inserted. For example, a
			// first write of ("Mail", "Port", 25) does the update, gets 0 and then inserts.
			if (updated == 0)
			{
				using (var insert = new Insert(TableName) { Connection = connection })
				{
					insert.SetValue("Category", category);
					insert.SetValue("Name", name);
					insert.SetValue("Value", encoded);
					insert.Execute();
				}
			}
		}

		/// <summary>
		/// Empty text becomes null. An object or array comes back as compact JSON text. Integers
		/// within int range become int, so "42" gives 42 while "5000000000" stays a long. Other
		/// scalars return their parsed value. Text that is not valid JSON, such as abc, is returned
		/// as it is.
		/// </summary>
		private static object Decode(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}

			try
			{
				JToken token = JToken.Parse(text);
				JValue value = token as JValue;
				if (value == null)
				{
					return token.ToString(Newtonsoft.Json.Formatting.None);
				}
				if (value.Value is long && (long)value.Value >= int.MinValue && (long)value.Value <= int.MaxValue)
				{
					return (int)(long)value.Value;
				}
				return value.Value;
			}
			catch (Newtonsoft.Json.JsonReaderException)
			{
				return text;
			}
		}
	}
}
