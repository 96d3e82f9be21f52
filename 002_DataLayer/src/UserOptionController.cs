/*
 * Reads and writes per-login options in the UserOptions table, keyed by login and option name.
 * Defaults are stored under the reserved login "$Default$". Saving null deletes the row. Saving
 * any other value updates the existing row, or inserts one when none changed.
 */
using System.Linq;

namespace DataLayer
{
	public static class UserOptionController
	{
		/// <summary>
		/// Reserved login under which default options are stored.
		/// </summary>
		public const string DefaultLogin = "$Default$";

		private const string TableName = "UserOptions";

		public static string GetDefaultOption(IConnection connection, string optionName, string defaultValue = null)
		{
			return GetOption(connection, optionName, DefaultLogin, defaultValue);
		}

		public static string GetOption(IConnection connection, string optionName, string loginId, string defaultValue = null)
		{
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(TableName);
				query.AddField("OptionData");
				query.AddWhere(r => r.tf["Login"] == (DataValue)loginId && r.tf["OptionName"] == (DataValue)optionName);
				// A stored null and a missing row are treated alike, and both yield defaultValue.
				string value = query.Select(r => r.tf["OptionData"].IsNull() ? null : r.tf["OptionData"].GetString()).FirstOrDefault();
				return value ?? defaultValue;
			}
		}

		public static void SaveDefaultOption(string optionName, string value, IConnection connection)
		{
			SaveDefaultOption(optionName, value, DefaultLogin, connection);
		}

		/// <summary>
		/// Despite its name, this writes for any loginId given.
		/// </summary>
		public static void SaveDefaultOption(string optionName, string value, string loginId, IConnection connection)
		{
			// A null value removes the option, so a later GetOption returns the caller's default.
			if (value == null)
			{
				using (var delete = new Delete(TableName) { Connection = connection })
				{
					delete.AddWhere(r => r.tf["Login"] == (DataValue)loginId && r.tf["OptionName"] == (DataValue)optionName);
					delete.Execute();
				}
				return;
			}

			int updated;
			using (var update = new Update(TableName) { Connection = connection })
			{
				update.SetValue("OptionData", value);
				update.AddWhere(r => r.tf["Login"] == (DataValue)loginId && r.tf["OptionName"] == (DataValue)optionName);
				updated = update.Execute();
			}

			// Inserts when nothing was updated. For example, a first save of ("Theme", "dark")
			// updates 0 rows and then inserts.
			if (updated == 0)
			{
				using (var insert = new Insert(TableName) { Connection = connection })
				{
					insert.SetValue("Login", loginId);
					insert.SetValue("OptionName", optionName);
					insert.SetValue("OptionData", value);
					insert.Execute();
				}
			}
		}
	}
}
