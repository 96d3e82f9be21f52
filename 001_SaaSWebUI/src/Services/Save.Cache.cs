/*
 * Gathers tenant cache keys for the business objects that a save or delete touches, and writes a
 * global audit entry for a deleted CI. The instance UpdateTenantConfigCacheIfNeeded collects keys
 * from each saved item and from the form or grid params, drops duplicates, and passes them to its
 * four-argument overload. CollectCacheKeysBeforeDelete appends key strings to a list the caller
 * supplies. ToTableRef strips a trailing "#" before any key lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.Cache;
using SaaS.Shared;

namespace SaaS.WebUI.Services
{
	public partial class Save
	{
		private void UpdateTenantConfigCacheIfNeeded(SerializableDictionary<string, SaveDataItem> data, ActionParams actionParams, ISessionContext context)
		{
			var cacheKeys = new List<HeatCacheKey>();
			if (data != null)
			{
				// Null entries in the dictionary are skipped rather than failing the whole save.
				foreach (var item in data.Values.Where(v => v != null))
				{
					cacheKeys.AddRange(GetBusinessObjectCacheKeys(ToTableRef(item.objectType), ToTableRef(item.masterObjectType), context));
				}
			}

			// FormParams takes precedence over GridParams; nothing is added when both are null or
			// actualObjectType is empty.
			var formParams = actionParams == null ? null : (actionParams.FormParams ?? actionParams.GridParams);
			if (formParams != null && !string.IsNullOrEmpty(formParams.actualObjectType))
			{
				cacheKeys.AddRange(GetBusinessObjectCacheKeys(ToTableRef(formParams.actualObjectType), ToTableRef(formParams.masterObjectType), context));
			}

			// Keys count as equal when their strings match, and the first instance of each is
			// kept.
			var distinctKeys = cacheKeys.GroupBy(k => k.ToString()).Select(g => g.First()).ToList();
			UpdateTenantConfigCacheIfNeeded(context, distinctKeys, null, null);
		}

		private static void CollectCacheKeysBeforeDelete(SerializableDictionary<string, SaveDataItem> data, ISessionContext context, List<HeatCacheResetRule> cacheResetRules, List<string> cacheKeys)
		{
			if (data == null)
			{
				return;
			}

			foreach (var item in data.Values.Where(v => v != null))
			{
				foreach (var key in GetBusinessObjectCacheKeys(ToTableRef(item.objectType), ToTableRef(item.masterObjectType), context))
				{
					var text = key.ToString();
					// Checking the whole list also skips keys the caller put there before this
					// call.
					if (!cacheKeys.Contains(text))
					{
						cacheKeys.Add(text);
					}
				}
			}
		}

		private void CreateAuditEntryforCIItem(string ciObjectRecId)
		{
			// The audit workspace keeps a line for each deleted CI, with its name, written before the record is gone.
			using (var connection = new Connection(SessionContext))
			using (var query = new ObjectQuery(SessionContext) { Connection = connection })
			{
				ObjectTable table = query.AddTable("CI#");
				string keyRef = table.Table.PrimaryKeyFieldRef;
				// Name is queried only when the CI table has that field; otherwise the audit entry
				// is written with a null name.
				bool hasName = table.Table.Fields.ContainsKey("Name");
				if (hasName)
				{
					query.AddField(table.TableKey, "Name");
				}
				query.AddWhere(r => r.of[table, keyRef] == ciObjectRecId);
				// FirstOrDefault gives null when no CI has this RecId, and the audit entry is
				// still written.
				string name = hasName ? query.FirstOrDefault(r => r.of[table, "Name"].GetString()) : null;

				GlobalAuditLog.InsertGlobalAuditLogRecord(connection, SessionContext, GALEventType.Delete, table.Table.TableRef, ciObjectRecId, name, GALSubObjectClass.None, null);
			}
		}

		private static string ToTableRef(string objectType)
		{
			if (string.IsNullOrEmpty(objectType))
			{
				return objectType;
			}

			// Only one trailing "#" is removed: "Incident#" becomes "Incident", while "Incident"
			// and null or empty values are returned unchanged.
			return objectType.EndsWith("#", StringComparison.Ordinal) ? objectType.Substring(0, objectType.Length - 1) : objectType;
		}
	}
}
