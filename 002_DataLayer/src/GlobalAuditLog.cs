/*
 * Records object views and changes as rows in the BRADALIN_GlobalAuditLog table and deletes rows
 * older than a configured age. Each insert path first checks a global constant that can turn off
 * view or change logging, then a list of excluded logins. If both allow it, the path fills a
 * GALRecord and inserts it, discarding any insert error. Display-name helpers query the object's
 * own table so a record can show a readable name. A last-purge timestamp is kept in a default user
 * option and mirrored in the application cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Threading;
using Microsoft.AspNetCore.Http;
using static DataLayer.QuerySyntax;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;


namespace DataLayer
{
	public static class GlobalAuditLog
	{
		/// <summary>
		/// Names of global constants read through GlobalConstants; a missing constant means its
		/// default applies.
		/// </summary>
		private const string MaxLogAgeKey = "MaxTransactionAuditLogAge";
		private const string DisableViewLogsKey = "DisableDataViewLogs";
		private const string DisableChangeLogsKey = "DisableDataChangeLogs";
		private const string ExcludeLoginsKey = "TransactionAuditLogExcludedUsers";
		/// <summary>
		/// Option name used for the last-purge timestamp, stored under the "$Default$" login.
		/// </summary>
		private const string UserOptionName = "$Default$LastTALPurgeDateTime";
		/// <summary>
		/// Cache lifetime in minutes for the last-purge timestamp written by SaveLastPurgeDate.
		/// </summary>
		private const int CacheExpiry = 10;

		/// <summary>
		/// Only Insert maps to Create; every other audit event type, including deletions, is logged
		/// as Update.
		/// </summary>
		public static GALEventType AuditEventType2GALEventType(AuditEventType eventType)
		{
			switch (eventType)
			{
				case AuditEventType.Insert:
					return GALEventType.Create;
				default:
					return GALEventType.Update;
			}
		}

		public static void InsertGlobalViewAuditLogRecord(ISessionContext context, GALEventType eventType, string tableRef, string boRecId, string boName, string clientAddress, GALSubObjectClass subObjectClass, string subObjectName)
		{
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, context, null);

			if (tableMeta == null || !tableMeta.AuditObjectView) {
				return;
			}
		}

		/// <summary>
		/// Opens its own connection and stores boRecId as ObjectID, with the client address taken
		/// from the caller instead of the HTTP request.
		/// </summary>
		public static void InsertGlobalViewAuditLogRecords(ISessionContext context, GALEventType eventType, string tableRef, string boRecId, string boName, string clientAddress, GALSubObjectClass subObjectClass, string subObjectName)
		{
			using (var _connection = new Connection(context)) {
				// Verify that logging is not disabled
				if (eventType == GALEventType.View) {
					// A constant counts as disabling only when its value is exactly "True"; any
					// other value, or no constant, leaves logging on.
					var globalConstant = GlobalConstants.getGlobalConstantByName(DisableViewLogsKey, context, _connection);
					if ((globalConstant != null) && (globalConstant.Value == "True")) {
						return;
					}
				} else {
					var globalConstant = GlobalConstants.getGlobalConstantByName(DisableChangeLogsKey, context, _connection);
					if ((globalConstant != null) && (globalConstant.Value == "True")) {
						return;
					}
				}
			
				// verify that login is not excluded
				var sLogin = context.LoginID();
				var exclude = GlobalConstants.getGlobalConstantByName(ExcludeLoginsKey, context, _connection);
				
				// Without the constant, only "InternalServices" is excluded; with it, the value is
				// split on commas and trimmed, so "a, b" excludes "a" and "b", matched without
				// regard to case.
				var exeludeLogins = exclude == null ? new List<string>() { "InternalServices" } : exclude.Value.Split(',').Select(l => l.Trim()).ToList();
				
				if (exeludeLogins.Contains(sLogin, StringComparer.InvariantCultureIgnoreCase)) {
					return;
				}
				var sRole = context.CurrentRole();
				
				var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, context, null);
				
				var gal = new GALRecord() {
					RecId = ODB.NewGuid(),
					CreatedBy = sLogin,
					CreatedDateTime = DateTime.UtcNow,
					LastModBy = sLogin,
					LastModDateTime = DateTime.UtcNow,
					EventDateTime = DateTime.UtcNow,
					EventType = eventType.ToString(),
					ParentLink_RecID = boRecId,
					ParentLink_Category = tableRef,
					ObjectType = tableMeta.DesignerName,
					ObjectID = boRecId,
					ClientAddress = clientAddress,
					LoginID = sLogin,
					Role = sRole,
					ViewType = subObjectClass.ToString(),
					ViewName = subObjectName,
				};

				var insert = new Insert("BRADALIN_GlobalAuditLog");
				// Insert failures are swallowed, so the caller is never stopped by an audit error.
				try {
					insert.Connection = _connection;
					insert.SetValues(gal);
					insert.Execute();
				} catch (Exception) {
				} finally {
					insert.Dispose();
				}
			}
		}

		/// <summary>
		/// Opens a connection for one record and disposes it once the insert finishes.
		/// </summary>
		public static void InsertGlobalAuditLogRecord(ISessionContext context, GALEventType eventType, string tableRef, string boRecId, string boName, GALSubObjectClass subObjectClass, string subObjectName)
		{
			using (var _connection = new Connection(context)) {
				InsertGlobalAuditLogRecord(_connection, context, eventType, tableRef, boRecId, boName, subObjectClass, subObjectName);
			}
		}

		/// <summary>
		/// Works on the caller's connection; unlike the view variant, it resolves a display name
		/// for ObjectID and reads the client address from the current HTTP request.
		/// </summary>
		public static void InsertGlobalAuditLogRecord(IConnection connection, ISessionContext context, GALEventType eventType, string tableRef, string boRecId, string boName, GALSubObjectClass subObjectClass, string subObjectName)
		{
			// A missing record id is allowed only for Delete events; other event types are not
			// logged without one.
			if (boRecId == null && eventType != GALEventType.Delete) {
				return;
			}

			// Verify that logging is not disabled
			if (eventType == GALEventType.View) {
				var globalConstant = GlobalConstants.getGlobalConstantByName(DisableViewLogsKey, context, connection);
				if ((globalConstant != null) && (globalConstant.Value == "True")) {
					return;
				}
			} else {
				var globalConstant = GlobalConstants.getGlobalConstantByName(DisableChangeLogsKey, context, connection);
				if ((globalConstant != null) && (globalConstant.Value == "True")) {
					return;
				}
			}
			
			// verify that login is not excluded
			var sLogin = context.LoginID();
			var exclude = GlobalConstants.getGlobalConstantByName(ExcludeLoginsKey, context, connection);
			
			var exeludeLogins = exclude == null ? new List<string>() { "InternalServices" } : exclude.Value.Split(',').Select(l => l.Trim()).ToList();
			
			if (exeludeLogins.Contains(sLogin, StringComparer.InvariantCultureIgnoreCase)) {
				return;
			}
			
			Microsoft.AspNetCore.Http.HttpContext httpContext = context.GetHttpContext();
			Microsoft.AspNetCore.Http.HttpRequest request = httpContext == null ? null : httpContext.Request;
			var sRole = context.CurrentRole();
			
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, context, null);
			// When no name is supplied, it is looked up; a lookup that finds no row yields null
			// and the record is skipped.
			if (string.IsNullOrEmpty(boName)) {
				boName = GetBODisplayName(connection, context, tableMeta, boRecId);
			}
			
			if (boName == null) {
				return;
			}
			
			// ClientAddress becomes an empty string when the session has no HTTP context.
			var gal = new GALRecord() {
				RecId = ODB.NewGuid(context.ApplicationID()),
				CreatedBy = sLogin,
				CreatedDateTime = DateTime.UtcNow,
				LastModBy = sLogin,
				LastModDateTime = DateTime.UtcNow,
				EventDateTime = DateTime.UtcNow,
				EventType = eventType.ToString(),
				ParentLink_RecID = boRecId,
				ParentLink_Category = tableRef,
				ObjectType = tableMeta.DesignerName,
				ObjectID = boName,
				ClientAddress = request == null ? "" : Convert.ToString(request.HttpContext.Connection.RemoteIpAddress),
				LoginID = sLogin,
				Role = sRole,
				ViewType = subObjectClass.ToString(),
				ViewName = subObjectName,
			};

			using (var insert = new Insert("BRADALIN_GlobalAuditLog")) {
				insert.Connection = connection;
				insert.SetValues(gal);
				try {
					insert.Execute();
				} catch {
				} finally {
					insert.Dispose();
				}
			}
		}

		/// <summary>
		/// Reads the display field of the row whose primary key equals boRecId. Returns a fixed
		/// placeholder when the table defines no display field, and null when no row matches.
		/// </summary>
		public static string GetBODisplayName(IConnection connection, ISessionContext context, ITableMetaData tableMeta, string boRecId)
		{
			string name = "(Display Field Not Defined)";

			if (!string.IsNullOrEmpty(tableMeta.DisplayFieldRef)) {
				var boQuery = new ObjectQuery(context, false, PasswordFieldBehavior.UI, null) {
					Connection = connection,
				};
				var ot = boQuery.AddTable(tableMeta.TableRef);
				boQuery.AddFields(ot.TableKey, new string[]{ tableMeta.DisplayFieldRef });
				boQuery.AddWhere(r => r.of[ot.TableKey, tableMeta.PrimaryKeyFieldRef] == (DataValue)boRecId);
				name = boQuery.Select(r => r.of[ot.TableKey, tableMeta.DisplayFieldRef].GetDBValue().ToString()).SingleOrDefault();
			}

			return name;
		}

		/// <summary>
		/// Returns the display name as Key and a table reference as Value in one query that fetches
		/// the display and type-selector fields. If several rows come back, the last row's values
		/// win.
		/// </summary>
		public static KeyValuePair<string, string> GetBODisplayNameAndTableRef(IConnection connection, ISessionContext context, ITableMetaData tableMeta, string boRecId)
		{
			string name = "(Display Field Not Defined)";
			string typeSelectorField = null;

			if (!string.IsNullOrEmpty(tableMeta.DisplayFieldRef) || !string.IsNullOrEmpty(tableMeta.TypeSelectorFieldRef)) {
				var boQuery = new ObjectQuery(context, false, PasswordFieldBehavior.UI, null);
				var ot = boQuery.AddTable(tableMeta.TableRef);
				boQuery.AddWhere(r => r.of[tableMeta.TableRef, tableMeta.PrimaryKeyFieldRef] == (DataValue)boRecId);
				if (!string.IsNullOrEmpty(tableMeta.DisplayFieldRef)) {
					boQuery.AddFields(tableMeta.TableRef, new string[]{ tableMeta.DisplayFieldRef});
				}
				if (!string.IsNullOrEmpty(tableMeta.TypeSelectorFieldRef)) {
					boQuery.AddFields(tableMeta.TableRef, new string[]{ tableMeta.TypeSelectorFieldRef});
				}
				boQuery.Connection = connection;
				foreach (var row in boQuery) {
					if (!string.IsNullOrEmpty(tableMeta.DisplayFieldRef)) {
						name = row.of[tableMeta.TableRef, tableMeta.DisplayFieldRef].GetDBValue().ToString();
					}
					if (!string.IsNullOrEmpty(tableMeta.TypeSelectorFieldRef)) {
						typeSelectorField = row.of[tableMeta.TableRef, tableMeta.TypeSelectorFieldRef].GetDBValue().ToString();
					}
				}
			}
			
			string tableRef;
			
			if (typeSelectorField == null) {
				tableRef = tableMeta.TableRef;
			} else {
				// With a type selector, the table reference is the group table reference with the
				// selector value appended, without any separator; otherwise the table's own
				// reference is used.
				tableRef = tableMeta.GetGroupTableRef() + typeSelectorField;
			}
			
			return new KeyValuePair<string, string>(name, tableRef);
		}

		/// <summary>
		/// Accepts an object argument so it can serve as a thread callback; a non-session argument
		/// ends it silently.
		/// </summary>
		private static void AsyncPurge(object obj)
		{
			var context = obj as ISessionContext;
			if (context == null) {
				return;
			}
			// Waits one second, then purges on a connection of its own, separate from the
			// caller's.
			Thread.Sleep(1000);
			using (var connection = new Connection(context)) {
				PurgeGlobalAuditLog(connection, context);
			}
		}

		/// <summary>
		/// Deletes audit rows older than the configured number of days, reading the constant
		/// through a cache that expires after 15 minutes.
		/// </summary>
		public static void PurgeGlobalAuditLog(IConnection connection, ISessionContext context)
		{
			var globalConstant = GlobalConstants.GetCachedGlobalConstantWithExpiry(MaxLogAgeKey, context, connection, DateTime.UtcNow.AddMinutes(15));

			// Defaults to 30 days when the constant is absent; a non-numeric value makes int.Parse
			// throw, and 0 turns purging off.
			int maxDays = globalConstant != null ? int.Parse(globalConstant.Value) : 30;
			if (maxDays == 0) {
				return;
			}

			// Determine the cutoff date
			var endDate = DateTime.UtcNow;
			// Truncating to midnight UTC makes the cutoff a whole day: with 30 days, a run at any
			// hour of day D deletes rows before midnight starting day D-30.
			endDate = endDate.Date;
			var maxAge = endDate.AddDays(-maxDays);
			string maxAgeStr = maxAge.ToString("yyyy-M-d HH:mm:ss");

			using (var delete = new Delete("BRADALIN_GlobalAuditLog")) {
				delete.Connection = connection;
				delete.AddWhere(r => r.tf["EventDateTime"] < (DataValue)maxAgeStr);
				// A failed delete is ignored and leaves the rows for a later purge.
				try {
					delete.Execute();
				} catch {
				}
			}
		}

		/// <summary>
		/// Stores the current UTC time in the sortable "s" format, both as the default user option
		/// and in the cache for CacheExpiry minutes, under a key made of the application id and the
		/// option name.
		/// </summary>
		private static void SaveLastPurgeDate(IConnection connection, ISessionContext context)
		{
			var dateStr = DateTime.UtcNow.ToString("s");
			UserOptionController.SaveDefaultOption(UserOptionName, dateStr , connection);
			var key = context.ApplicationID() + ":" + UserOptionName;
			HEAT.Cache.Configuration.ICacheConfiguration cacheConfiguration =
				new HEAT.Cache.Configuration.DefaultCacheConfiguration
				{
					Expiration = TimeSpan.FromMinutes(CacheExpiry)
				};

			HEAT.Cache.HeatCacheController.Cache.Insert(key, dateStr, cacheConfiguration);
		}

		/// <summary>
		/// Checks the cache first and falls back to the UserOptions row for "$Default$", caching
		/// what it finds. Returns DateTime.MinValue when no value exists or it does not parse.
		/// </summary>
		private static DateTime GetLastPurgeDate(IConnection connection, ISessionContext context)
		{
			var key = context.ApplicationID() + ":" + UserOptionName;
			var dateStr = HEAT.Cache.HeatCacheController.Cache.GetValue<string>(key);
			if (dateStr == null) {
				using (var query = new Query() { Connection = connection }) {
					query.AddTable("UserOptions");
					query.AddField("OptionData");
					query.AddWhere(r => r.tf["Login"] == "$Default$" && r.tf["OptionName"] == UserOptionName);
					dateStr = query.Select(r => (string)r.tf["OptionData"].GetString()).FirstOrDefault();
					if (dateStr != null) {
						HEAT.Cache.HeatCacheController.Cache.Insert(key, dateStr);
					}
				}
			}
			DateTime dt;
			return !string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, out dt) ? dt : DateTime.MinValue;
		}

		/// <summary>
		/// Row shape for the audit table; SetValues maps its DBField fields to columns, and the
		/// DateTime fields carry an explicit DateTime column type.
		/// </summary>
		public class GALRecord
		{
			[DBField]
			public string RecId;
			[DBField]
			public string CreatedBy;
			[DBField(DataType = MetaDataDefinition.DBDataType.DateTime)]
			public DateTime CreatedDateTime;
			[DBField]
			public string LastModBy;
			[DBField(DataType = MetaDataDefinition.DBDataType.DateTime)]
			public DateTime LastModDateTime;
			[DBField]
			public string ObjectType;
			[DBField]
			public string ObjectID;
			[DBField]
			public string ParentLink_RecID;
			[DBField]
			public string ParentLink_Category;
			[DBField(DataType = MetaDataDefinition.DBDataType.DateTime)]
			public DateTime EventDateTime;
			[DBField]
			public string EventType;
			[DBField]
			public string EventType_Valid;
			[DBField]
			public string LoginID;
			[DBField]
			public string Role;
			[DBField]
			public string ClientAddress;
			[DBField]
			public string ViewType;
			[DBField]
			public string ViewName;
		}
	}
}
