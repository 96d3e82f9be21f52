/*
 * Brings database tables and their full-text indexes in line with table metadata. Each sync method
 * builds or reuses a dictionary of TableSet entries and runs Init on every schema change,
 * collecting errors and warnings into a SyncResult. It stops if any errors were found, and only
 * then runs SyncWithDb and the follow-up metadata and audit updates. SyncMetaDataParam carries the
 * inputs and flags and also keeps the built dictionary, so a later call with the same param works
 * on the same schema changes. RollbackSyncFullTextIndexes after SyncFullTextIndices is one such
 * call. In SyncResult, recording an error sets Ok to false.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Extensions;

#endregion

namespace DataLayer.DbMaintenance
{
	/// <summary>
	/// Holds no state of its own; every method works only through its arguments and the param
	/// object.
	/// </summary>
	public static class DBMaintain
	{
		/// <summary>
		/// Sync metadata with the database.
		/// BusinessObjectDefinition parameter contains objects to update and optionally metadata definition storage ID.
		/// Get*StorageId* methods use this storage ID. Only_(Create|Destroy) version methods use it.
		/// Localization context is used as necessary.
		/// </summary>
		/// <param name="param">Carries all required parameters</param>
		/// <returns>result</returns>
		/// <remarks>Connection is optional</remarks>
		public static SyncResult FullSyncMetaData(SyncMetaDataParam param)
		{
			SyncResult result = new SyncResult();
			try
			{
				// A dictionary kept on param from an earlier call is reused as is, and the Init
				// block below is skipped, so schema changes are not initialised twice. A new
				// dictionary is stored on param right after it is built and before Init runs, so
				// even a run that fails later leaves it for the next call.
				Dictionary<string, TableSet> tableSet = param.TableSetDictionary;
				if (tableSet == null)
				{
					tableSet = TableSet.GetTableSetDictionary(param.NewBusinessObjectDefinitions,
						param.UpdatedBusinessObjectDefinitions,	param.DeletedBusinessObjectDefinitions, param.SessionContext, param.Connection);
					param.TableSetDictionary = tableSet;

					#region Init schema changes
					foreach (TableSet item in tableSet.Values)
					{
						try
						{
							// Only Alter changes receive the index sync method and the
							// localized-field flag, and both are set ahead of their Init and
							// SyncWithDb calls.
							if (item.TableSchemaChange is DbTableSchemaChange_Alter table)
							{
								table.SetSyncIndexMethod(param.SyncIndexMethod);
								table.ForceLocalizedFields = param.ForceLocalizedSync;
							}

							item.TableSchemaChange.Init(result, param.Connection, param.SessionContext);
						}
						catch (Exception ex)
						{
							// When errors are being collected, a failing Init is recorded and the
							// loop goes on with the remaining tables, so one run reports every
							// Init failure.
							if (param.ThrowExceptionOnAnyError)
							{
								throw;
							}
							result.AddError(ex.ToString());
							result.Ok = false;
						}
					}
					#endregion
				}

				// Ok is recomputed from all collected errors. With a reused dictionary the result
				// is brand new and holds no errors, so this check passes.
				result.Ok = result.Errors.Any() == false;
				if (result.Ok == false)
				{
					if(param.ThrowExceptionOnAnyError)
					{
						// The exception carries only the first error text; the rest stay in the
						// discarded result.
						throw new ApplicationException(result.Errors.FirstOrDefault());
					}
					return result;
				}

				// Warnings stop the run only when ThrowExceptionOnAnyWarning is set, which is its
				// default; the exception carries the first warning.
				if (result.Warnings.Any() && param.ThrowExceptionOnAnyWarning)
				{
					throw new ApplicationException(result.Warnings.FirstOrDefault());
				}

				/* Try to sync changes with DB */
				foreach (TableSet item in tableSet.Values)
				{
					try
					{
						DbTableSchemaChange_Alter alterSchema = item.TableSchemaChange as DbTableSchemaChange_Alter;
						if (alterSchema != null)
						{
							// The delete phase runs before SyncWithDb and the add phase after it.
							// A null Connection also takes this branch, because the
							// null-conditional makes the test true. Inside a transaction the
							// delete op is queued in result.FtsDeltaOps instead of run.
							if (param.Connection?.Transaction == null) // FTS cannot work in transaction
							{
								/* This must be separate */
								alterSchema.SyncFullTextIndicesWithDb_DeletePhase(param.Connection, param.SessionContext);
							}
							else
							{
								result.FtsDeltaOps.Add(alterSchema.FtsDeleteOp);
							}
						}


						item.TableSchemaChange.SyncWithDb(param.Connection, param.SessionContext);

						if (alterSchema != null)
						{
							if (param.Connection?.Transaction == null) // FTS cannot work in transaction
							{
								/* This must be separate */
								alterSchema.SyncFullTextIndicesWithDb_AddPhase(param.Connection, param.SessionContext);
							}
							else
							{
								// The matching add op is queued after this table's SyncWithDb, so
								// FtsDeltaOps holds each table's delete op before its add op.
								result.FtsDeltaOps.Add(alterSchema.FtsAddOp);
							}
						}
					}
					catch (Exception ex)
					{
						// A failure in one table is recorded, and the loop moves on to the next
						// table unless throwing is enabled.
						if (param.ThrowExceptionOnAnyError)
						{
							throw;
						}
						result.AddError(ex.ToString());
						result.Ok = false;
					}
				}
				// These updates run even when tables in the loop above recorded errors in collect
				// mode, since Ok is not checked again before them.
				if (param.UpdateAuditMetadata)
				{
					DBMaintainOperations.UpdateAuditHistoryDbTables(tableSet, param.SessionContext, param.Connection);
				}
				if (param.UpdateMetadata)
				{
					DBMaintainOperations.UpdateMetaData(tableSet, param.SessionContext, param.Connection);
				}

				if (param.UpdateAuditMetadata || param.UpdateMetadata)
				{
					((ISessionContextEx)param.SessionContext).SetAdditionalData(ChangeLogger.ToPublish, false, true);
					// ToPublish is set to false while UpdateAuditMetaData runs and set to true in
					// finally, so an exception inside the update does not leave it false.
					try
					{
						DBMaintainOperations.UpdateAuditMetaData(tableSet, param.SessionContext, param.Connection, param.UpdatingTableRefSet, param.GridSet);
					}
					finally
					{
						((ISessionContextEx)param.SessionContext).SetAdditionalData(ChangeLogger.ToPublish, true, true);
					}
				}
			}
			catch (Exception ex)
			{
				// Outside collect mode the exception is rethrown. Otherwise its severity chooses
				// the list: below Warning becomes an error with the full ToString text, and
				// Warning or higher becomes a warning. Ok is false in both cases.
				if(param.ThrowExceptionOnAnyError)
				{
					throw;
				}
				if (ex.GetSeverity(out bool _) < ExceptionSeverity.Warning)
				{
					result.AddError(ex.ToString());
				}
				else
				{
					result.AddWarning(ex.ToString());
				}
				result.Ok = false;
			}
			return result;
		}

		/// <summary>
		/// Sync metadata with the database.
		/// BusinessObjectDefinition parameter contains objects to update and optionally metadata definition storage ID.
		/// Get*StorageId* methods use this storage ID. Only_(Create|Destroy) version methods use it.
		/// Localization context is used as necessary.
		/// </summary>
		/// <param name="param">Carries all required parameters</param>
		/// <returns>result</returns>
		/// <remarks>Connection is optional</remarks>
		public static SyncResult SyncMetaData(SyncMetaDataParam param)
		{
			SyncResult result = new SyncResult();
			try
			{
				Dictionary<string, TableSet> tableSet;
				// Unlike FullSyncMetaData, a new dictionary is saved on param only at the end of a
				// successful run, so after a failure a later call builds and initialises it again.
				if (param.TableSetDictionary != null)
				{
					tableSet = param.TableSetDictionary;
				}
				else
				{
					tableSet = TableSet.GetTableSetDictionary(param.NewBusinessObjectDefinitions, param.UpdatedBusinessObjectDefinitions,
						param.DeletedBusinessObjectDefinitions, param.SessionContext, param.Connection);
					foreach (TableSet ts in tableSet.Values)
					{
						// This Init has no per-table catch; an exception from any table leaves the
						// method through the outer catch.
						ts.TableSchemaChange.Init(result, param.Connection, param.SessionContext);
					}
				}
				// Link table changes are prepared after the table Init calls and share the same
				// result, so their errors also block the sync below.
				DBMaintainLinkTables.LinkTableChanges linkTables = DBMaintainLinkTables.InitLinkTableChanges(param.SessionContext, param.Connection, result,
					param.NewBusinessObjectDefinitions, param.UpdatedBusinessObjectDefinitions, param.DeletedBusinessObjectDefinitions);

				result.Ok = result.Errors.Any() == false;
				if (!result.Ok)
				{
					if(param.ThrowExceptionOnAnyError)
					{
						throw new ApplicationException(result.Errors.FirstOrDefault());
					}

					return result;
				}

				if (result.Warnings.Any() && param.ThrowExceptionOnAnyWarning)
				{
					throw new ApplicationException(result.Warnings.FirstOrDefault());
				}

				// Try to sync changes with DB
				foreach (TableSet ts in tableSet.Values)
				{
					// Tables are synced first, then link tables. With no per-table catch, the
					// first failure skips the remaining tables.
					ts.TableSchemaChange.SyncWithDb(param.Connection, param.SessionContext);
				}

				DBMaintainLinkTables.SyncWithDb(linkTables, param.SessionContext, param.Connection);

				// Audit history tables are updated on every successful run here, regardless of
				// UpdateAuditMetadata.
				DBMaintainOperations.UpdateAuditHistoryDbTables(tableSet, param.SessionContext, param.Connection);

				if (param.UpdateMetadata)
				{
					DBMaintainOperations.UpdateMetaData(tableSet, param.SessionContext, param.Connection);
				}

				if (param.UpdateAuditMetadata || param.UpdateMetadata)
				{
					((ISessionContextEx)param.SessionContext).SetAdditionalData(ChangeLogger.ToPublish, false, true);
					try
					{
						DBMaintainOperations.UpdateAuditMetaData(tableSet, param.SessionContext, param.Connection, param.UpdatingTableRefSet, param.GridSet);
					}
					finally
					{
						((ISessionContextEx)param.SessionContext).SetAdditionalData(ChangeLogger.ToPublish, true, true);
					}
				}
				param.TableSetDictionary = tableSet;
			}
			catch (Exception ex)
			{
				if (param.ThrowExceptionOnAnyError)
				{
					throw;
				}
				// Only the message is kept, not the full ToString text as in FullSyncMetaData, and
				// it is always recorded as an error.
				result.AddError(ex.Message);
				result.Ok = false;
			}
			return result;
		}

		/// <summary>
		/// Sync FTS with metadata schema
		/// </summary>
		/// <param name="param">Carries all required parameters</param>
		/// <returns>result</returns>
		/// <remarks>Connection is optional</remarks>
		public static SyncResult SyncFullTextIndices(SyncMetaDataParam param)
		{
			SyncResult result = new SyncResult();
			try
			{
				Dictionary<string, TableSet> tableSet;
				// A stored dictionary is taken as already initialised; otherwise one is built and
				// every change is initialised before any index is touched.
				if (param.TableSetDictionary != null)
				{
					tableSet = param.TableSetDictionary;
				}
				else
				{
					tableSet = TableSet.GetTableSetDictionary(param.NewBusinessObjectDefinitions, param.UpdatedBusinessObjectDefinitions,
						param.DeletedBusinessObjectDefinitions, param.SessionContext, param.Connection);
					foreach (TableSet ts in tableSet.Values)
					{
						ts.TableSchemaChange.Init(result, param.Connection, param.SessionContext);
					}
				}

				result.Ok = result.Errors.Any() == false;
				if (result.Ok == false)
				{
					if (param.ThrowExceptionOnAnyError)
					{
						throw new ApplicationException(result.Errors.FirstOrDefault());
					}

					return result;
				}

				if (result.Warnings.Any() && param.ThrowExceptionOnAnyWarning)
				{
					throw new ApplicationException(result.Warnings.FirstOrDefault());
				}

				// Try to sync changes with DB
				foreach (TableSet ts in tableSet.Values)
				{
					// Only Alter changes have their full-text indexes synced; other change types
					// are skipped. Unlike FullSyncMetaData, the sync runs directly whatever the
					// connection's transaction state.
					if (ts.TableSchemaChange is DbTableSchemaChange_Alter)
					{
						((DbTableSchemaChange_Alter) ts.TableSchemaChange).SyncFullTextIndicesWithDb(param.Connection, param.SessionContext);
					}
				}

				// Stored so RollbackSyncFullTextIndexes can reach the same Alter changes through
				// this param.
				param.TableSetDictionary = tableSet;
			}
			catch (Exception ex)
			{
				if (param.ThrowExceptionOnAnyError)
				{
					throw;
				}
				result.AddError(ex.Message);
				result.Ok = false;
			}
			return result;
		}

		/// <summary>
		/// Undoes SyncFullTextIndices using the dictionary it left on param. If none was stored it
		/// does nothing, and any exception propagates to the caller.
		/// </summary>
		public static void RollbackSyncFullTextIndexes(SyncMetaDataParam param)
		{
			var dict = param.TableSetDictionary;
			if (dict != null)
			{
				foreach (TableSet ts in dict.Values)
				{
					if (ts.TableSchemaChange is DbTableSchemaChange_Alter)
					{
						((DbTableSchemaChange_Alter) ts.TableSchemaChange).RollbackSyncFullTextIndicesWithDb(param.Connection, param.SessionContext);
					}
				}
			}
		}

		/// <summary>
		/// Sync metadata with the database.
		/// BusinessObjectDefinition parameter contains objects to update and optionally metadata definition storage ID.
		/// Get*StorageId* methods use this storage ID. Only_(Create|Destroy) version methods use it.
		/// Localization context is used as necessary.
		/// </summary>
		/// <param name="sessionContext">Session context</param>
		/// <param name="connection">DB connection</param>
		/// <returns>result</returns>
		public static SyncResult SyncDbSctructure(ISessionContext sessionContext, IConnection connection)
		{
			// Starts from all non-system table metadata and compares each entry with the live
			// schema; one table name may appear in several entries.
			List<ITableMetaData> newTables = new List<ITableMetaData>(Meta.Readonly.GetAll<ITableMetaData>(sessionContext).Where(t => t.System == false));
			Dictionary<string, ITableMetaData> updatedTables = new Dictionary<string, ITableMetaData>();
			List<ITableMetaData> missedTables = new List<ITableMetaData>();
			List<ITableMetaData> allTables = new List<ITableMetaData>();
			foreach (ITableMetaData item in newTables)
			{
				// A name already read from the schema is only added to allTables, so the schema is
				// queried and recreated once per name. For example, two entries named A give one
				// updatedTables entry and two allTables entries.
				if (updatedTables.ContainsKey(item.TableName))
				{
					allTables.Add(item);
					continue;
				}
				SchemaTableInfo schemaTableInfo = SchemaQuery.GetTableSchema(connection, item);
				// No schema means the table does not exist yet, so it goes to missedTables and is
				// passed below as a new table.
				if (schemaTableInfo == null)
				{
					missedTables.Add(item);
					continue;
				}
				allTables.Add(item);
				TableMetaData recreatedTable = DBMaintainOperations.CreateTableMetaDataFromSchema(item.TableName, schemaTableInfo, connection);
				// the sync never drops data: a column that no metadata of the table names is left as it is
				var namedFields = new HashSet<string>(newTables.Where(t => t.TableName == item.TableName).SelectMany(t => t.Fields.Keys), StringComparer.OrdinalIgnoreCase);
				// Columns are matched case-insensitively against the union of field names from
				// every entry with this table name. For example, schema columns Id, Name and Extra
				// against metadata fields ID and Name keep Id and Name.
				recreatedTable.Fields = recreatedTable.Fields.Where(f => namedFields.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value, StringComparer.OrdinalIgnoreCase);
				updatedTables.Add(item.TableName, recreatedTable);
			}
			// Missing tables are passed as new and every found entry as updated, with nothing
			// deleted. The schema-derived tables go in as the last argument.
			Dictionary<string, TableSet> tableSet = TableSet.GetTableSetDictionary(missedTables, allTables, null, sessionContext, connection, updatedTables.Values.ToList());
			SyncResult result = new SyncResult();
			foreach (TableSet ts in tableSet.Values)
			{
				ts.TableSchemaChange.Init(result, connection, sessionContext);
			}

			// Any Init error ends the method before any SyncWithDb call. There is no catch here,
			// so exceptions reach the caller.
			result.Ok = !result.Errors.Any();
			if (!result.Ok)
			{
				return result;
			}

			foreach (TableSet ts in tableSet.Values)
			{
				ts.TableSchemaChange.SyncWithDb(connection, sessionContext);
			}
			// Audit history is updated from the full non-system metadata list, including names
			// with several entries.
			DBMaintainOperations.UpdateAuditHistoryForTables(newTables, sessionContext, connection);
			return result;
		}

		/// <summary>
		/// Create Full text search indexes for all tables in metadata dictionary
		/// </summary>
		/// <param name="sessionContext">Session context</param>
		/// <param name="connection">DB connection</param>
		/// <returns>operation errors</returns>
		public static SyncResult CreateFullTextIndexes(ISessionContext sessionContext, IConnection connection)
		{
			// Entries are grouped by table name, so each table gets one index over the full-text
			// fields of all its entries.
			var tablesGroups = Meta.Readonly.GetAll<ITableMetaData>(sessionContext)
				.Where(t => t.System == false)
				.GroupBy(t => t.TableName)
				.Select(g => g).ToArray();

			var result = new SyncResult();
			foreach (var tableGroup in tablesGroups)
			{
				try
				{
					var tableName = tableGroup.Key;
					// Each index column keeps its key plus TypeColumn and LanguageTerm from the
					// metadata.
					var fullTextSearchFields = tableGroup.Where(t => t.FullTextSearchIndex != null)
						.SelectMany(t => t.FullTextSearchIndex.Fields, (t, f) => new FullTextSearchIndexColumn(f.Key)
						{
							TypeColumn = f.Value.TypeColumn,
							LanguageTerm = f.Value.LanguageTerm
						})
						.ToList();

					// A table with no full-text fields in any of its entries gets no index.
					if (fullTextSearchFields.Any() == false)
					{
						continue;
					}

					// primary key constraint
					var primaryKeyConstraint = SchemaQuery.GetTablePrimaryKeyConstraint(connection, tableName);
					// The index is keyed on the table's primary key constraint name, read from the
					// live schema.
					DDL.CreateFullTextSearchIndex(connection, tableName, new FullTextSearchIndex(primaryKeyConstraint.name, fullTextSearchFields));
				}
				catch (Exception exc)
				{
					// A failure for one table is recorded by message, and the next table is tried.
					// Ok is not assigned in this method and keeps its default of false, so Errors,
					// not Ok, shows whether any table failed.
					result.AddError(exc.Message);
				}
			}
			return result;
		}

		/// <summary>
		/// Inputs and switches for the sync methods. It also keeps the TableSetDictionary built by
		/// one call for later calls with the same instance.
		/// </summary>
		public class SyncMetaDataParam
		{
			#region Constructors (2)

			/// <summary>
			/// Constructor 
			/// </summary>
			public SyncMetaDataParam()
			{
				// By default schema indexes are synced to follow the metadata indexes.
				this.syncIndexMethod = SyncIndexMethod.SyncSchemaIndexesWithMetadataIndexes;
			}

			public SyncMetaDataParam(SyncIndexMethod syncIndexMethod)
			{
				this.syncIndexMethod = syncIndexMethod;
			}
			#endregion Constructors

			#region Fields (14)

			public ISessionContext SessionContext;
			/// <summary>
			/// The definition lists start empty, so a caller that sets only one of them still
			/// passes the other two as empty lists.
			/// </summary>
			public List<TableMetaData> NewBusinessObjectDefinitions = new List<TableMetaData>();
			public List<TableMetaData> UpdatedBusinessObjectDefinitions = new List<TableMetaData>();
			public List<TableMetaData> DeletedBusinessObjectDefinitions = new List<TableMetaData>();
			public IConnection Connection;

			/// <summary>
			/// Both throw flags start true, so by default errors and warnings raise exceptions
			/// instead of being collected in SyncResult.
			/// </summary>
			public bool ThrowExceptionOnAnyError = true;
			public bool ThrowExceptionOnAnyWarning = true;
			/// <summary>
			/// UpdateAuditMetadata starts false and UpdateMetadata true; either one enables the
			/// UpdateAuditMetaData step.
			/// </summary>
			public bool UpdateAuditMetadata;
			public bool UpdateMetadata = true;
			public HashSet<string> NewTableRefSet = new HashSet<string>();
			public HashSet<string> UpdatingTableRefSet = new HashSet<string>();
			public HashSet<string> GridSet = new HashSet<string>();
			/// <summary>
			/// Written by the sync methods; being internal, it cannot be set from outside this
			/// assembly.
			/// </summary>
			internal Dictionary<string, TableSet> TableSetDictionary;
			/// <summary>
			/// Fixed at construction and read only by FullSyncMetaData, which passes it to Alter
			/// changes.
			/// </summary>
			private readonly SyncIndexMethod syncIndexMethod;
			#endregion Fields

			#region Properties (2)
			public SyncIndexMethod SyncIndexMethod
			{
				get { return syncIndexMethod; }
			}

			/// <summary>
			/// Read only by FullSyncMetaData, which applies it to Alter changes.
			/// </summary>
			public bool ForceLocalizedSync { get; set; }
			#endregion Properties
		}

		/// <summary>
		/// Collects messages from a sync. Ok starts false, and the adders only ever set it to
		/// false; the sync methods set it from the error list.
		/// </summary>
		public class SyncResult
		{
			#region Fields (6)

			public bool Ok;
			private readonly List<string> _warnings = new List<string>();
			private readonly List<string> _errors = new List<string>();
			public List<FtsDeltaOp> FtsDeltaOps = new List<FtsDeltaOp>();
			private readonly List<string> _info = new List<string>();
			/// <summary>
			/// Filled only by the overloads that take a TransactionalCode.
			/// </summary>
			private readonly IList<SaaS.StandardizedMetadata.TransactionalResult> _transactionalResults = new List<SaaS.StandardizedMetadata.TransactionalResult>();
			#endregion Fields

			#region Properties (4)

			/// <summary>
			/// These expose the inner lists without copying, so they show later additions.
			/// </summary>
			public IEnumerable<string> Warnings
			{
				get { return this._warnings; }
			}

			public IEnumerable<string> Errors
			{
				get { return this._errors; }
			}

			public IEnumerable<string> DebugInformation
			{
				get { return this._info; }
			}


			public IList<SaaS.StandardizedMetadata.TransactionalResult> TransactionResults
			{
				get { return this._transactionalResults; }
			}
			#endregion Properties

			#region Methods (14)

			/// <summary>
			/// Null or empty messages are ignored and leave Ok as it is.
			/// </summary>
			public void AddError(string msg)
			{
				if (!string.IsNullOrEmpty(msg))
				{
					this._errors.Add(msg);
					this.Ok = false;
				}
			}

			/// <summary>
			/// Besides the plain error text, records a TransactionalResult with the given code; an
			/// empty message adds neither.
			/// </summary>
			public void AddError(string message, SaaS.StandardizedMetadata.TransactionalCode transactionalCode)
			{
				if (!string.IsNullOrEmpty(message))
				{
					this._errors.Add(message);
					this.Ok = false;
					this._transactionalResults.Add(new SaaS.StandardizedMetadata.TransactionalResult(
						SaaS.StandardizedMetadata.TransactionalResult.TransactionalError,
						message,
						transactionalCode));
				}
			}

			/// <summary>
			/// Formatting happens first, so a format that yields an empty string is dropped by
			/// AddError(string).
			/// </summary>
			public void AddError(string fmt, params object[] args)
			{
				this.AddError(string.Format(fmt, args));
			}

			/// <summary>
			/// An empty sequence leaves Ok unchanged; items are added without an empty check.
			/// </summary>
			public void AddErrors(IEnumerable<string> warnings)
			{
				if (warnings.Any())
				{
					this._errors.AddRange(warnings);
					this.Ok = false;
				}
			}

			/// <summary>
			/// Skips a message already in the list, compared with ordinal string equality; unlike
			/// AddError, null and empty text are not filtered out.
			/// </summary>
			public void AddSingleError(string msg)
			{
				if (!this._errors.Contains(msg))
				{
					this._errors.Add(msg);
					this.Ok = false;
				}
			}

			/// <summary>
			/// Warnings never change Ok, and this overload stores even null or empty text.
			/// </summary>
			public void AddWarning(string msg)
			{
				this._warnings.Add(msg);
			}

			/// <summary>
			/// Records the warning text and a coded TransactionalResult, but only for non-empty
			/// messages.
			/// </summary>
			public void AddWarning(string message, SaaS.StandardizedMetadata.TransactionalCode transactionalCode)
			{
				if (!string.IsNullOrEmpty(message))
				{
					this._warnings.Add(message);
					this._transactionalResults.Add(new SaaS.StandardizedMetadata.TransactionalResult(
						SaaS.StandardizedMetadata.TransactionalResult.TransactionalWarning,
						message,
						transactionalCode));
				}
			}

			public void AddWarning(string fmt, params object[] args)
			{
				this.AddWarning(string.Format(fmt, args));
			}

			public void AddWarnings(IEnumerable<string> warnings)
			{
				this._warnings.AddRange(warnings);
			}

			/// <summary>
			/// Adds the warning only if the same text is not already listed.
			/// </summary>
			public void AddSingleWarning(string msg)
			{
				if (!this._warnings.Contains(msg))
				{
					this._warnings.Add(msg);
				}
			}

			/// <summary>
			/// Debug information is kept apart from errors and warnings and has no effect on Ok.
			/// </summary>
			public void AddDebugInformation(string msg)
			{
				this._info.Add(msg);
			}

			public void AddDebugInformation(string fmt, params object[] args)
			{
				this.AddDebugInformation(string.Format(fmt, args));
			}

			public void AddDebugInformation(IEnumerable<string> info)
			{
				this._info.AddRange(info);
			}

			public void AddSingleDebugInformation(string msg)
			{
				if (!this._info.Contains(msg))
				{
					this._info.Add(msg);
				}
			}
			#endregion Methods
		}

		/// <summary>
		/// Stored as a byte. The members after SyncSchemaIndexesWithMetadataIndexes take implicit
		/// values 3 through 13 in declaration order, so inserting or reordering members changes the
		/// numbers of the members that follow.
		/// </summary>
		public enum SyncIndexMethod : byte
		{
			/// <summary>
			/// Do nothing
			/// </summary>
			DoNothing = 0,

			/// <summary>
			/// Sync the metadata indexes with the indexes defined in the schema. 
			/// </summary>
			SyncMetadataIndexesWithSchemaIndexes,

			/// <summary>
			/// Sync the schema indexes with the metadata indexes. This is the default behaviour of the class
			/// and the new preferred setting.
			/// </summary>
			SyncSchemaIndexesWithMetadataIndexes,
			AddNewForAllTables,
			AddToMetadata,
			DoNotSync,
			Field,
			Full,
			None,
			Noop,
			SyncIndexOnly,
			SyncWithExisting,
			SyncWithMetaData,
			ToDefinition,
		}
	}
}
