/*
 * Decides whether tables flagged as external data, whose rows carry a LastSyncDateTime field, are
 * stale and, if so, starts a synchronization script through the static delegate hooks. Each
 * SyncExternalDataIfNeeded overload builds an ObjectQuery whose first column is a sync time,
 * either one record's value or the minimum over a set of rows. ShouldRefreshExternalData compares
 * that time with the table's refresh interval and reset time. The script id is looked up by the
 * table's designer name among integration definitions, and a script-argument dictionary is passed
 * through unchanged or built by GetScriptArguments. Wait time and refresh interval come from
 * application settings with fixed fallbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using DataLayer.MetaData;
using JsonReadWrite;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.Definitions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;

namespace DataLayer.Scripts
{
    public static class ScriptUtility
	{
		public static Delegates.GetExternalData GetExternalData;
		public static Delegates.GetExternalPicklistData GetExternalPicklistData;
        /// <summary>
        /// Host-supplied callbacks. SynchronizeDataAsync is invoked without a null check by every
        /// SyncExternalDataIfNeeded path that detects staleness, so it must be assigned before
        /// those methods run.
        /// </summary>
        public static Delegates.SynchronizeData SynchronizeData;
		public static Delegates.SynchronizeDataAsync SynchronizeDataAsync;
        /// <summary>
        /// Seconds returned by GetScriptWaitTime when the setting is missing or not an integer.
        /// </summary>
        public const int ScriptWaitTimeout = 5;

        /// <summary>
        /// Reads ScriptWaitTimeForDataInSeconds and clamps a parsed value into 1..10, e.g. 0 gives
        /// 1, 30 gives 10 and 7 stays 7. An unparseable value returns the fallback of 5 without
        /// clamping.
        /// </summary>
        public static int GetScriptWaitTime()
        {
            int val;
            if (!int.TryParse(ConfigurationManager.AppSettings["ScriptWaitTimeForDataInSeconds"] ?? "", out val))
            {
	            return ScriptWaitTimeout;
            }
            return Math.Min(Math.Max(1, val), 10);
        }

		/// <summary>
		/// A missing or unparseable setting leaves val at 0 from TryParse, so it falls into the
		/// same branch as zero and negative values and yields 5 minutes. Positive values are
		/// returned with no upper bound.
		/// </summary>
		public static int GetMinimumRefreshInterval()
		{
			int val;
			int.TryParse(ConfigurationManager.AppSettings["MinimumRefreshIntervalInMinutes"] ?? "", out val);
			if (1 > val)
			{
				return 5;
			}
			return val;
		}



		/// <summary>
		/// Opens a connection only for this lookup and disposes it before returning.
		/// </summary>
		public static string GetScriptId(ISessionContext sessionContext, string designerName)
		{
			using (var connection = new Connection(sessionContext))
			{
				return GetScriptId(connection, designerName);
			}
		}

        /// <summary>
        /// Joins integration definitions to their connection records and keeps rows with the given
        /// name whose connection is of the one adapter type in the filter. Only the first row is
        /// read. It yields its RecId when Active and Published are both non-null and true, and null
        /// otherwise; no row also gives null.
        /// </summary>
        public static string GetScriptId(IConnection connection, string name)
        {
		    using (var query = new Query())
            {
                query.AddTable(new QuerySyntax.Table("Bradalin_def_integration", "i"));
                query.AddJoin("i", new QuerySyntax.Table("Bradalin_def_integration_connection", "c"), QueryJoinKind.InnerJoin,
                    r => 
                    r.tf["i.Name"] == (DataValue)name
                    && r.tf["i.ConnectionLink_Category"] == (DataValue)"Bradalin_def_integration_connection"
                    && r.tf["i.ConnectionLink_RecID"] == r.tf["c.RecId"]
                    && r.tf["c.Type"] == (DataValue)"BrideRa.Integration.Adapter.Connection.ExternalBOWebAdapterConnectionDef");
                query.AddFields("i.RecId", "i.Active", "i.Published");
                query.Connection = connection;
                foreach (Record record in query)
                {
                    return (!record.tf["i.Active"].IsNull() && ((bool)record.tf["i.Active"]) && !record.tf["i.Published"].IsNull() && ((bool)record.tf["i.Published"])) ? record.tf["i.RecId"].GetString() : null;
                }
                return null;
            }
		}

        /// <summary>
        /// Each argument is added only when present. The filter is stored as given, while search
        /// conditions are serialized to JSON text. Everything is wrapped under an outer "List" key,
        /// so all-null input yields {"List": {}}.
        /// </summary>
        public static IDictionary<string, object> GetScriptArguments(string gridDefName, SerializableDictionary<string, object>[] builtInFilter, List<SearchCondition> searchConditions, DependentInfo dependentInfo)
        {
            var newRecord = new SerializableDictionary<string, object>();

            if (builtInFilter != null)
                newRecord.Add("FieldFilter", builtInFilter);

            if (!string.IsNullOrEmpty(gridDefName))
                newRecord.Add("DefinitionName", gridDefName);

            if (searchConditions != null)
                newRecord.Add("SearchInfo", JsonObject.ObjectToJson(searchConditions));

            if (dependentInfo != null)
            {
                // DependentInfo is flattened into a four-key dictionary so the script receives
                // plain values rather than the object.
                newRecord["DependentInfo"] = new SerializableDictionary<string, object>
                                        {
                                            { "MasterObjectTableRef", dependentInfo.MasterObjectTableRef },
                                            { "MasterObjectId", dependentInfo.MasterObjectId },
                                            { "RelationshipTag", dependentInfo.RelationshipTag },
                                            { "DependentRel2Name", dependentInfo.DependentRel2Name }
                                        };
            }

            return new SerializableDictionary<string, object> { { "List", newRecord } };
        }

        /// <summary>
        /// Ids are joined with ", ", so ["a","b"] becomes "a, b". A null list is stored as a null
        /// value under "Records".
        /// </summary>
        public static IDictionary<string, object> GetScriptArguments(IList<string> recIds)
        {
            var newRecord = new SerializableDictionary<string, object>
            {
                { "Records", recIds == null ? (object)null : string.Join(", ", recIds.ToArray()) }
            };

            return new SerializableDictionary<string, object> { { "List", newRecord } };
        }

		/// <summary>
		/// Returns false without querying unless the table is external and has LastSyncDateTime.
		/// Otherwise it asks for the minimum sync time over rows matching the conditions, so a
		/// single stale row makes the whole result set count as stale.
		/// </summary>
		public static bool IsRefreshRequiredForExternalData(ISessionContext sessionContext, IConnection connection, ITableMetaData tableMetaData, List<SearchCondition> conditions)
        {
            if (tableMetaData == null || !tableMetaData.IsExternalData || !tableMetaData.Fields.ContainsKey("LastSyncDateTime"))
                return false;

            var query = new ObjectQuery(sessionContext)
                            {
                                ReturnComplexTypes = false
                            };
            ObjectTable objectTable = query.AddTable(tableMetaData.TableRef);
            if (conditions != null)
            {
                ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, objectTable, conditions, tableMetaData.TableRef, null);
            }
            // The aggregate is tagged with the table key so GetFirstFieldsObjectTable can still
            // find the table when the query has no plain fields.
            query.AddExpressionField(r => SQLFunctions.Min(r.tf[objectTable.TableKey + "." + "LastSyncDateTime"]), "LastSyncDateTime", objectTable.TableKey);
            bool flag;
            return ShouldRefreshExternalData(sessionContext, connection, query, out flag);
        }

        public static bool IsRefreshRequiredForExternalData(ISessionContext sessionContext, IConnection connection, ObjectQuery query)
        {
            bool flag;
            return ShouldRefreshExternalData(sessionContext, connection, query, out flag);
        }

		/// <summary>
		/// The table comes from the query's field layout, and settings must define a refresh
		/// interval or a reset time, or nothing is refreshed. Refresh is due when no date comes
		/// back, when the date is older than the interval (interval 30, last sync 45 minutes ago
		/// gives true) or when it is at or before the reset time. isStaleRecordsExist is then true
		/// unless the query returned no rows at all.
		/// </summary>
		public static bool ShouldRefreshExternalData(ISessionContext sessionContext, IConnection connection, ObjectQuery query, out bool isStaleRecordsExist)
		{
            isStaleRecordsExist = false;
            if (query == null)
                return false;

            var firstFieldsObjectTable = GetFirstFieldsObjectTable(query);
            ITableMetaData tableMetaData;
            if (firstFieldsObjectTable == null || !(tableMetaData = firstFieldsObjectTable.Table).IsExternalData || !tableMetaData.Fields.ContainsKey("LastSyncDateTime"))
                return false;

            ITableSettings tableSettings;
            if ((tableSettings = MetadataUtils.GetTableSettings(tableMetaData.TableRef, sessionContext)) == null)
                return false;
            if (!tableSettings.SynchronizedDataRefreshInterval.HasValue && !tableSettings.LastSynchronizedDataResetDateTime.HasValue)
                return false;

            try
            {
                // When no connection is passed, one is created here. The finally block disposes
                // only that one and detaches it; a caller's connection stays attached to the
                // query.
                query.Connection = connection ?? new Connection(sessionContext);

                int i = 0;
                // FirstOrDefault stops after the first record, so i ends as 0 or 1. It tells "no
                // rows" apart from "a row with a null date", since both give a null DateTime?.
                DateTime? firstLastSyncTime = ((IEnumerable<Record>)query).Select(r => { i++; return r.tf[0].FetchDateTime(); }).FirstOrDefault();
                if (!firstLastSyncTime.HasValue
                    || (tableSettings.SynchronizedDataRefreshInterval.HasValue && (DateTime.UtcNow - firstLastSyncTime.Value).TotalMinutes > tableSettings.SynchronizedDataRefreshInterval.Value)
                    || (tableSettings.LastSynchronizedDataResetDateTime.HasValue && firstLastSyncTime.Value <= tableSettings.LastSynchronizedDataResetDateTime.Value))
                {
                    isStaleRecordsExist = firstLastSyncTime.HasValue || i > 0;
                    return true;
                }
                return false;
            }
            finally
            {
                if (connection == null)
                {
                    query.Connection.Dispose();
                    query.Connection = null;
                }
            }

	    }

        /// <summary>
        /// Empty or new record ids are skipped because they have no stored sync time. Sync requires
        /// both a due refresh and a returned row, so an id matching no record does not trigger a
        /// script.
        /// </summary>
        public static void SyncExternalDataIfNeeded(ISessionContext sessionContext, IConnection connection, ITableMetaData tableMetaData, string recId)
        {
			if (string.IsNullOrEmpty(recId) || DataModel.IsNewRecordId(recId))
				return;
			if (tableMetaData == null || !tableMetaData.IsExternalData || !tableMetaData.Fields.ContainsKey("LastSyncDateTime"))
				return;

            var query = new ObjectQuery(sessionContext) { ReturnComplexTypes = false };
			var sourceTable = query.AddTable(tableMetaData.TableRef);
            query.AddField(sourceTable.TableKey, "LastSyncDateTime", null);
            query.AddWhere(r => r.of[sourceTable, sourceTable.Table.PrimaryKeyFieldRef] == (DataValue)recId);
			bool shouldRefresh;
			if (ShouldRefreshExternalData(sessionContext, connection, query, out shouldRefresh) && shouldRefresh)
			{
				// The script receives the record id under a "Form" dictionary keyed by the table's
				// primary key field reference.
				var scriptArgs = new SerializableDictionary<string, object> { { "Form", new SerializableDictionary<string, object> { { sourceTable.Table.PrimaryKeyFieldRef, recId } } } };
				// The script id lookup opens its own connection rather than using the one passed
				// in; the wait time is in seconds.
				SynchronizeDataAsync(sessionContext, GetScriptId(sessionContext, tableMetaData.DesignerName),scriptArgs, GetScriptWaitTime());
			}
        }

        /// <summary>
        /// An empty table reference becomes null metadata, which the next overload treats as a
        /// no-op.
        /// </summary>
        public static void SyncExternalDataIfNeeded(ISessionContext sessionContext, IConnection connection, string tableRef, IDictionary<string, object> scriptArgs)
        {
            SyncExternalDataIfNeeded(sessionContext, connection, string.IsNullOrEmpty(tableRef)? null : Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext), scriptArgs);
        }

		/// <summary>
		/// Uses the minimum sync time over every row of the table. Unlike the record variant, an
		/// empty table also triggers sync, because a missing date counts as due.
		/// </summary>
		public static void SyncExternalDataIfNeeded(ISessionContext sessionContext, IConnection connection, ITableMetaData tableMetaData, IDictionary<string, object> scriptArgs)
		{
			if (tableMetaData == null || !tableMetaData.IsExternalData || !tableMetaData.Fields.ContainsKey("LastSyncDateTime"))
				return;

            var query = new ObjectQuery(sessionContext) {ReturnComplexTypes=false };
			var sourceTable = query.AddTable(tableMetaData.TableRef);
            query.AddExpressionField(r => SQLFunctions.Min(r.tf[sourceTable.TableKey + "." + "LastSyncDateTime"]), "LastSyncDateTime", sourceTable.TableKey);
			bool shouldRefresh;
			if (ShouldRefreshExternalData(sessionContext, connection, query, out shouldRefresh))
			{
				SynchronizeDataAsync(sessionContext, GetScriptId(sessionContext, tableMetaData.DesignerName), scriptArgs, GetScriptWaitTime());
			}
		}

        /// <summary>
        /// Does nothing without a master table and id. With neither a rel2 name nor a relationship
        /// tag, the master record itself is checked. Otherwise the query starts from the related
        /// table, joins to the master filtered by its id, and takes the minimum sync time of the
        /// related rows.
        /// </summary>
        public static void SyncExternalDataIfNeeded(ISessionContext sessionContext, IConnection connection, string relatedTableRef, DependentInfo dependentInfo)
        {
			if (dependentInfo == null || string.IsNullOrEmpty(dependentInfo.MasterObjectTableRef) || string.IsNullOrEmpty(dependentInfo.MasterObjectId))
				return;

		    var masterTableMetaData = Meta.Readonly.Get<ITableMetaData>(dependentInfo.MasterObjectTableRef, sessionContext);
			if (masterTableMetaData == null)
				return;

			if (string.IsNullOrEmpty(dependentInfo.DependentRel2Name) && dependentInfo.RelationshipTag == null)
			{
				SyncExternalDataIfNeeded(sessionContext, connection, masterTableMetaData, dependentInfo.MasterObjectId);
				return;
			}

			ObjectTable master = null, relatedTable = null;
            var query = new ObjectQuery(sessionContext);
			if (!string.IsNullOrEmpty(dependentInfo.DependentRel2Name))
            {
				var spec = RelatedTableSpecifier.MakeRel2(masterTableMetaData, dependentInfo.DependentRel2Name);
				var reverseSpec = RelatedTableSpecifier.CreateReverseRelatedTableSpecifier(sessionContext, masterTableMetaData.TableRef, spec);
				relatedTable = query.AddTable(spec.TableRef);
				// The reverse relationship name is used because the join runs from the related
				// table back to the master.
				master = query.AddRel2Table(null, reverseSpec.Rel2Name, relatedTable, QueryJoinKind.InnerJoin);
            }
			else
			{
				// The relationship-tag path cannot derive the related table, so the caller must
				// supply it.
				if (string.IsNullOrEmpty(relatedTableRef))
					throw new Exception(S._S("Invalid argument passed for related table."));

				relatedTable = query.AddTable(relatedTableRef);
				master = query.AddRelatedTable(null, dependentInfo.MasterObjectTableRef, relatedTable, dependentInfo.RelationshipTag);
			}
            
			// This check follows the table setup because the related table's metadata is only
			// available from the query; non-external related tables end here.
			if (!relatedTable.Table.IsExternalData || !relatedTable.Table.Fields.ContainsKey("LastSyncDateTime"))
				return;

            query.AddWhere(r => r.of[master, master.Table.PrimaryKeyFieldRef] == (DataValue)dependentInfo.MasterObjectId);
            query.AddExpressionField(r => SQLFunctions.Min(r.tf[relatedTable.TableKey + "." + "LastSyncDateTime"]), "LastSyncDateTime", relatedTable.TableKey);
			// Script arguments carry only the DependentInfo, nested under "List".
			SyncExternalDataIfNeeded(sessionContext, connection, query, GetScriptArguments(null, null, null, dependentInfo));
        }

        /// <summary>
        /// The script is resolved from the designer name of the table that
        /// GetFirstFieldsObjectTable picks. The query must therefore make that table the source of
        /// its first column.
        /// </summary>
        public static void SyncExternalDataIfNeeded(ISessionContext sessionContext, IConnection connection, ObjectQuery query, IDictionary<string, object> scriptArgs)
		{
			bool shouldRefresh;
			if (ShouldRefreshExternalData(sessionContext, connection, query, out shouldRefresh))
			{
                SynchronizeDataAsync(sessionContext, GetScriptId(sessionContext, GetFirstFieldsObjectTable(query).Table.DesignerName), scriptArgs, GetScriptWaitTime());
			}
		}

        /// <summary>
        /// Picks the table behind the query's first column. That is the only table if there is one,
        /// otherwise FirstTable when it has fields, then any table with fields. Failing that, it is
        /// the table named by the first expression field's key, or FirstTable when the key is
        /// empty. When nothing applies it returns null.
        /// </summary>
        private static ObjectTable GetFirstFieldsObjectTable(ObjectQuery query)
        {
            if (query == null)
                return null;

            var queryTables = query.Tables.ToArray();
            if (queryTables.Length == 1)
                return queryTables[0];
            if (queryTables.Length == 0)
                return null;
            if (query.FirstTable.Fields.Count > 0)
                return query.FirstTable;
            for (var i = 0; i < queryTables.Length; i++)
            {
                if (queryTables[i].Fields.Count > 0)
                    return queryTables[i];
            }

            var queryExpressionFields = query.ExpressionFields.ToArray();
            if (queryExpressionFields.Length > 0)
            {
                if (!string.IsNullOrEmpty(queryExpressionFields[0].TableKey))
                    return query.FindObjectTable(queryExpressionFields[0].TableKey);
                return query.FirstTable;
            }

            return null;
        }

        /// <summary>
        /// Callback signatures the host assigns to the fields above.
        /// </summary>
        public static class Delegates
		{
            public delegate DataTable GetExternalData(ISessionContext sessionContext, string locale, string scriptId, string masterObjectName, IDictionary<string, object> masterObject, IDictionary<string, object> args);
            public delegate DataTable GetExternalPicklistData(ISessionContext sessionContext, string locale, string scriptId, string masterObjectName, IDictionary<string, object> masterObject, string validatorRef, string validatedFieldTableRef, string validatedField, IDictionary<string, object> args);
			public delegate void SynchronizeData(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs);
			public delegate void SynchronizeDataAsync(ISessionContext sessionContext, string scriptId, IDictionary<string, object> scriptArgs, int waitforSeconds);
        }
	}
}
