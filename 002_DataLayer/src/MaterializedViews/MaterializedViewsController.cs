namespace DataLayer.MaterializedViews
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.Shared.Extensions;

    /// <summary>
    /// Controller for materialized views composition and synchronization processes.
    /// </summary>
    public static class MaterializedViewsController
    {
        /// <summary>
        /// Synchronize specified  View Part with Master database and write results to target.
        /// </summary>
        /// <param name="masterСontext">Context for reading master database (writing to master is always not allowed)</param>
        /// <param name="readerСontext">Context for reading (writing) source & target database</param>
        /// <param name="viewMetaData">View (defined with MetaDataDefinition) manages View Part meta data</param>
        /// <param name="viewPartMeta">Meta definition for View Part data.</param>
        public static void SynchronizeViewPart(ISessionContext masterСontext, ISessionContext readerСontext, ITableMetaData viewMetaData, IViewPartMetaData viewPartMeta)
        {
            using (var connection = new Connection(masterСontext))
            {
                var viewPartData = GetSyncData(connection, viewPartMeta.Name);

                if (viewPartData == null || viewPartData.ViewPartStatus == ViewPartStatus.Inactive)
                {
                    return;
                }

                if (viewPartData.ViewPartSyncStatus != ViewPartSyncStatus.Nop)
                {
                    // If status other than nop then it's broken. Cannot be synchonized.
                    throw new Exception("synchronisation status can not be null");
                }

                var transaction = connection.StartTransaction();

                var beforeSyncData = (ViewPartSyncData)viewPartData.Clone();

                beforeSyncData.ViewPartSyncStatus = ViewPartSyncStatus.Synchronising;

                UpdateSyncData(connection, viewPartMeta.Name, viewPartData, beforeSyncData);

                var viewPartMetaData = GetSyncData(connection, viewPartMeta.Name);

                var from = viewPartMetaData.LastSynchronized.HasValue ? viewPartMetaData.LastSynchronized.Value : DateTime.MinValue;

                var newSyncDateTime = DateTime.UtcNow;

                ViewPartDelete(readerСontext, connection, from, viewMetaData, viewPartMeta);

                ViewPartInsertUpdate(readerСontext, connection, from, newSyncDateTime, viewMetaData, viewPartMeta);

                var afterSyncData = (ViewPartSyncData)beforeSyncData.Clone();

                afterSyncData.ViewPartSyncStatus = ViewPartSyncStatus.Nop;

                afterSyncData.LastSynchronized = newSyncDateTime;

                UpdateSyncData(connection, viewPartMeta.Name, beforeSyncData, afterSyncData);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Build View Part for the first time.
        /// </summary>
        /// <param name="masterСontext">Context for reading master database (writing to master is always not allowed)</param>
        /// <param name="readerСontext">Context for reading (writing) source & target database</param>
        /// <param name="viewMetaData">View (defined with MetaDataDefinition) manages View Part meta data</param>
        /// <param name="viewPartMeta">Meta definition for View Part data.</param>
        public static void BuildViewPart(ISessionContext masterСontext, ISessionContext readerСontext, ITableMetaData viewMetaData, IViewPartMetaData viewPartMeta)
        {
            using (var connection = new Connection(masterСontext))
            {
                var viewPartData = GetSyncData(connection, viewPartMeta.Name);

                if (viewPartData != null)
                {
                    throw new Exception("Build is possible only when view part is not built yet or had been destroyed.");
                }

                var transaction = connection.StartTransaction();

                var from = new DateTime(1757, 1, 1);

                var to = DateTime.UtcNow;

                ViewPartInsertUpdate(readerСontext, connection, from, to, viewMetaData, viewPartMeta);

                var afterSyncData = new ViewPartSyncData()
                {
                    ViewPartStatus = ViewPartStatus.Active,
                    ViewPartSyncStatus = ViewPartSyncStatus.Nop,
                    LastSynchronized = to,
                };

                UpdateSyncData(connection, viewPartMeta.Name, null, afterSyncData);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Destroy view part <strong>data</strong>.
        /// Metadata remains untouched (so when syncronisation start Source and Tagret databases <strong>would be completly synced</strong>).
        /// So if this operation was accountable it's easy to restore View Part if need later.
        /// </summary>
        /// <param name="masterСontext">Context for writing to Master database (sync data storage)</param>
        /// <param name="viewMetaData">View (defined with MetaDataDefinition) manages View Part (stored in Reader db) meta data</param>
        /// <param name="viewPartMeta">View Part meta data</param>
        /// <param name="outerConnection">connection, usefull for transaction</param>
        public static void DestroyViewPart(ISessionContext masterСontext, ITableMetaData viewMetaData, IViewPartMetaData viewPartMeta, IConnection outerConnection = null)
        {
            // Drop descrtiption of viewpart
            IConnection conn = outerConnection ?? new Connection(masterСontext);

            try
            {
                var transaction = conn.StartTransaction();
                using (Delete delete = new Delete("frs_data_viewparts_sync")
                {
                    Connection = conn
                })
                {
                    delete.AddWhere(r => r.tf["Name"] == viewPartMeta.Name);
                    delete.Execute();
                }

                using (Delete delete = new Delete(viewMetaData.TableName)
                {
                    Connection = conn
                })
                {
                    delete.AddWhere(r => r.tf["ViewPart"] == viewPartMeta.Name);
                    delete.Execute();
                }

                transaction.Commit();
            }
            finally
            {
                if (outerConnection == null)
                {
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Activate view part.
        /// Syncronisation is turned on(for all built(with metadata),but inactive) view parts also.
        /// <remarks>Assumption is that View Part is already built and just paused.</remarks>
        /// </summary>
        /// <param name="masterСontext">Context for reading master database (sync data storage)(writing to master is always not allowed)</param>
        /// <param name="viewMetaData">View (defined with MetaDataDefinition) manages View Part meta data</param>
        /// <param name="viewPartMeta">Meta definition for View Part data.</param>
        public static void ActivateViewPart(ISessionContext masterСontext, ITableMetaData viewMetaData, IViewPartMetaData viewPartMeta)
        {
            using (var connection = new Connection(masterСontext))
            {
                var viewPartData = GetSyncData(connection, viewPartMeta.Name);

                if (viewPartData == null || viewPartData.ViewPartStatus != ViewPartStatus.Inactive)
                {
                    throw new Exception("View part activation is possible only when view part is built and inactive.");
                }

                var transaction = connection.StartTransaction();

                var afterSyncData = (ViewPartSyncData)viewPartData.Clone();

                afterSyncData.ViewPartStatus = ViewPartStatus.Active;

                UpdateSyncData(connection, viewPartMeta.Name, viewPartData, afterSyncData);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Deactivate view part.
        /// Syncronisation is turned off for this view part.
        /// <remarks>Data feed on another side would be not consistent until View Part will back on track.</remarks>
        /// </summary>
        /// <param name="masterСontext">Context for reading master database (sync data storage)(writing to master is always not allowed)</param>
        /// <param name="viewMetaData">View (defined with MetaDataDefinition) manages View Part meta data</param>
        /// <param name="viewPartMeta">Meta definition for View Part data.</param>
        public static void DeactivateViewPart(ISessionContext masterСontext, ITableMetaData viewMetaData, IViewPartMetaData viewPartMeta)
        {
            using (var connection = new Connection(masterСontext))
            {
                var viewPartData = GetSyncData(connection, viewPartMeta.Name);

                if (viewPartData == null || viewPartData.ViewPartStatus != ViewPartStatus.Active)
                {
                    throw new Exception("View part deactivation is possible only when view part is built and active.");
                }

                var transaction = connection.StartTransaction();

                var afterSyncData = (ViewPartSyncData)viewPartData.Clone();

                afterSyncData.ViewPartStatus = ViewPartStatus.Inactive;

                UpdateSyncData(connection, viewPartMeta.Name, viewPartData, afterSyncData);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Get syncronization data for View Part defined by viewPartName.
        /// </summary>
        /// <param name="context">Context to be used</param>
        /// <param name="viewPartName">View Part identifyer</param>
        /// <returns>View Part status object</returns>
        public static ViewPartSyncData GetSyncData(ISessionContext context, string viewPartName)
        {
            using (IConnection connection = new Connection(context))
            {
                return GetSyncData(connection, viewPartName);
            }
        }

        /// <summary>
        /// Get syncronization data for View Part defined by viewPartName.
        /// </summary>
        /// <param name="connection">Connection to be used</param>
        /// <param name="viewPartName">View Part identifyer</param>
        /// <returns>View Part status object</returns>
        public static ViewPartSyncData GetSyncData(IConnection connection, string viewPartName)
        {
            using (Query query = new Query()
            {
                Connection = connection,
            })
            {
                query.AddTable("frs_data_viewparts_sync");

                query.AddFields("Status", "SyncStatus", "LastSynchronized");

                query.AddWhere(r => r.tf["Name"] == viewPartName);

                foreach (Record row in query)
                {
                    var syncStatus = (ViewPartSyncStatus?)((row.tf["SyncStatus"].IsNotNull()) ? Enum.Parse(typeof(ViewPartSyncStatus), row.tf["SyncStatus"].FetchString(), true) : default(ViewPartSyncStatus?));
                    var lastSync = (DateTime?)((row.tf["LastSynchronized"].IsNotNull()) ? row.tf["LastSynchronized"].FetchDateTime() : default(DateTime?));

                    return new ViewPartSyncData()
                    {
                        ViewPartStatus = (ViewPartStatus)Enum.Parse(typeof(ViewPartStatus), row.tf["Status"].FetchString(), true),
                        ViewPartSyncStatus = syncStatus,
                        LastSynchronized = lastSync,
                    };
                }

                return null;
            }
        }

        /// <summary>
        /// Update synchronization status of specified View Part and sets the actual date as the synch date.
        /// </summary>
        /// <param name="connection">Connection to be used for read and write.</param>
        /// <param name="viewPartName">Unique identifyer of View Part</param>
        /// <param name="oldData">View part status to be changed (or NULL for inserting witout condition).</param>
        /// <param name="newData">View part status to change for</param>
        public static void UpdateSyncData(IConnection connection, string viewPartName, ViewPartSyncData oldData, ViewPartSyncData newData)
        {
            InsertUpdate modif;

            if (oldData == null)
            {
                modif = new Insert("frs_data_viewparts_sync")
                {
                    Connection = connection,
                };

                try
                {
                    modif.SetValue("Name", viewPartName);
                    modif.SetValue("Status", newData.ViewPartStatus.ToString());

                    if (newData.ViewPartSyncStatus != null)
                    {
                        modif.SetValue("SyncStatus", newData.ViewPartSyncStatus.ToString());
                    }

                    if (newData.LastSynchronized != null)
                    {
                        modif.SetValue("LastSynchronized", newData.LastSynchronized);
                    }
                }
                catch (Exception e)
                {
                    modif.Dispose();
                    throw e;
                }
            }
            else
            {
                modif = new Update("frs_data_viewparts_sync")
                {
                    Connection = connection,
                };

                try
                {
                    if (oldData.ViewPartStatus != newData.ViewPartStatus)
                    {
                        modif.SetValue("Status", newData.ViewPartStatus.ToString());
                    }

                    if (oldData.ViewPartSyncStatus != newData.ViewPartSyncStatus)
                    {
                        modif.SetValue("SyncStatus", newData.ViewPartSyncStatus.ToString());
                    }

                    if (oldData.LastSynchronized != newData.LastSynchronized)
                    {
                        modif.SetValue("LastSynchronized", newData.LastSynchronized);
                    }

                    var updateOne = (Update)modif;

                    updateOne.AddWhere(r => r.tf["Name"] == viewPartName);
                }
                catch (Exception e)
                {
                    modif.Dispose();
                    throw e;
                }
            }

            try
            {
                modif.Execute();
                modif.Dispose();
            }
            catch (Exception e)
            {
                modif.Dispose();
                throw e;
            }
        }

        private static void ViewPartInsertUpdate(ISessionContext readerContext, IConnection connection, DateTime from, DateTime to, ITableMetaData viewMetaData, IViewPartMetaData viewPartMeta)
        {
            // Define reader query to get new or updated records.
            var reader = BuildReaderQuery(readerContext, from, to, viewPartMeta);

            // Set up rereader in primary database.
            using (Connection readerConnection = new Connection(readerContext))
            {
                reader.Connection = readerConnection;

                var parent = reader.Tables.FirstOrDefault(ot => ot.Table.TableRef == viewPartMeta.TableRef);

                // foreach record from reader, write to primary.
                // (If set on primary source - take target instance and update. If no, create new target instance.)
                foreach (Record rec in reader)
                {
                    var recId = rec.of[parent, parent.Table.PrimaryKeyFieldRef].FetchString();

                    using (Query query = new Query()
                    {
                        Connection = connection,
                    })
                    {
                        query.AddTable(viewMetaData.TableName);

                        query.AddField(parent.Table.PrimaryKeyFieldRef);

                        query.AddWhere(r => r.tf["SourceRecId"] == recId && r.tf["ViewPart"] == viewPartMeta.Name);

                        // Select existing or create new
                        InsertUpdate modify = query.Any() ?
                            new Update(viewMetaData.TableName)
                            {
                                Connection = connection,
                            } :
                            new Insert(viewMetaData.TableName)
                            {
                                Connection = connection,
                            };

                        try
                        {
                            if (modify is Insert)
                            {
                                modify.SetValue("RecId", ODB.NewGuid());
                                modify.SetValue("SourceRecId", recId);
                                var tenantUrl = string.IsNullOrEmpty(viewPartMeta.TenantUrl) ? readerContext.ApplicationID() : viewPartMeta.TenantUrl;
                                modify.SetValue("TenantUrl", tenantUrl);
                                modify.SetValue("ViewPart", viewPartMeta.Name);
                            }
                            else
                            {
                                var updateOne = (Update)modify;

                                updateOne.AddWhere(r => r.tf["SourceRecId"] == recId && r.tf["ViewPart"] == viewPartMeta.Name);
                            }

                            modify.SetValue("LastSyncDateTime", to);

                            foreach (var mapping in viewPartMeta.Mappings)
                            {
                                switch (mapping.Value.ViewMappingType)
                                {
                                    case ViewMappingType.FieldMapping:
                                        var value = rec.of[parent.TableKey, mapping.Value.Value].GetDBValue();
                                        modify.SetValue(mapping.Key, value);
                                        break;
                                    case ViewMappingType.ExpressionMapping:
                                        throw new NotSupportedException("Expressions mapping is not supported yet.");
                                    case ViewMappingType.UseGridReference:
                                        break;
                                    case ViewMappingType.UseGridSynonim:
                                        break;
                                }
                            }

                            modify.Execute();
                            modify.Dispose();
                        }
                        catch (Exception e)
                        {
                            modify.Dispose();
                            throw e;
                        }
                    }
                }
            }
        }

        private static void ViewPartDelete(ISessionContext readerContext, IConnection connection, DateTime from, ITableMetaData viewMetaData, IViewPartMetaData viewPartMeta)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(viewPartMeta.TableRef, readerContext);

            List<string> deletedIds = null;

            if (table.AuditObjectChanges)
            {
                deletedIds = GetDeletedIdsBasedOnTransactionLog(readerContext, from, viewPartMeta);
            }
            else
            {
                // Lookup every record present in VIEW and check in SOURCE - if not present - delete from view.
                deletedIds = GetDeletedIds(readerContext, connection, from, viewMetaData, viewPartMeta);
            }

            // If there is any rec to be deleted - delete just one statement.
            if (deletedIds.Any())
            {
                // Delete from view table by SourceRec Ids and Id of view Part.
                using (Delete delete = new Delete(viewMetaData.TableName)
                {
                    Connection = connection,
                })
                {
                    delete.AddWhere(r => r.tf["ViewPart"] == viewPartMeta.Name);

                    delete.AddWhere(r => SQLFunctions.In(r.tf["SourceRecId"], deletedIds));

                    delete.Execute();
                }
            }
        }

        /// <summary>
        /// There immediatly can be multiple history records per one record.
        /// </summary>
        /// <returns>List of record ids that were changed in given viewPart.</returns>
        private static List<string> GetDeletedIdsBasedOnTransactionLog(ISessionContext readerContext, DateTime from, IViewPartMetaData viewPartMeta)
        {
            using (Connection conn = new Connection(readerContext))
            {
                using (var query = new Query { Connection = conn })
                {
                    query.AddTable("FRS_GlobalAuditLog");
                    query.AddFields("ParentLink_RecID");
                    query.AddWhere(r => r.tf["ParentLink_Category"] == viewPartMeta.TableRef);
                    query.AddWhere(r => r.tf["EventDateTime"] >= (DataValue)from);
                    return query.Select(r => r.tf["ParentLink_RecID"].FetchString()).ToList();
                }
            }
        }

        /// <summary>
        /// There are lookups needed in forward and backward direction to identify changed records.
        /// It's more time consuming, but you don't must have audit log enabled.
        /// </summary>
        private static List<string> GetDeletedIds(ISessionContext readerContext, IConnection connection, DateTime from, ITableMetaData viewMetaData, IViewPartMetaData viewPartMeta)
        {
            HashSet<string> recIds;
            using (Connection conn = new Connection(readerContext))
            {
                recIds = GetRecIds(conn,
                Meta.Readonly.Get<ITableMetaData>(viewPartMeta.TableRef, readerContext, conn));
            }

            var tenantUrl = string.IsNullOrEmpty(viewPartMeta.TenantUrl) ? readerContext.ApplicationID() : viewPartMeta.TenantUrl;

            using (Query query = new Query()
            {
                Connection = connection,
            })
            {
                query.AddTable(viewMetaData.TableName);

                query.AddFields("SourceRecId");

                query.AddWhere(r => r.tf["ViewPart"] == viewPartMeta.Name && r.tf["TenantUrl"] == tenantUrl);

                List<string> deletedIds = new List<string>();

                foreach (Record row in query)
                {
                    var id = row.tf["SourceRecId"].FetchString();

                    if (!recIds.Contains(id))
                    {
                        deletedIds.Add(id);
                    }
                }

                return deletedIds;
            }
        }

        private static HashSet<string> GetRecIds(IConnection connection, ITableMetaData table)
        {
            var result = new HashSet<string>();

            using (Query query = new Query()
            {
                Connection = connection,
            })
            {
                query.AddTable(table.TableName);

                query.AddField(table.PrimaryKeyFieldRef);

                foreach (Record row in query)
                {
                    var id = row.tf[table.PrimaryKeyFieldRef].FetchString();

                    result.Add(id);
                }

                return result;
            }
        }

        private static ObjectQuery BuildReaderQuery(ISessionContext readerContext, DateTime from, DateTime to, IViewPartMetaData viewPartMeta)
        {
            var loadRead = new ObjectQuery(readerContext);

            var table = Meta.Readonly.Get<ITableMetaData>(viewPartMeta.TableRef, readerContext);

            var parent = loadRead.AddTable(viewPartMeta.TableRef);

            foreach (var mapping in viewPartMeta.Mappings)
            {
                switch (mapping.Value.ViewMappingType)
                {
                    case ViewMappingType.FieldMapping:
                        loadRead.AddField(parent.TableKey, mapping.Value.Value);
                        break;
                    case ViewMappingType.ExpressionMapping:
                        throw new NotSupportedException("Expressions mapping is not supported yet.");
                    case ViewMappingType.UseGridReference:
                    case ViewMappingType.UseGridSynonim:
                    default:
                        break;
                }
            }

            loadRead.AddField(parent.TableKey, table.PrimaryKeyFieldRef);

            // In this condition we looking for rows created in specified time frame.
            Expression<Func<Record, bool>> createCondition = r => r.of[parent, "CreatedDateTime"] >= from && r.of[parent, "CreatedDateTime"] < to;

            // In this condition we looking for rows modified in specified time frame.
            Expression<Func<Record, bool>> modifyCondition = r => r.of[parent, "LastModDateTime"] >= from && r.of[parent, "LastModDateTime"] < to;

            var condition = Expression.OrElse(createCondition.Body, modifyCondition.Body);

            loadRead.AddWhere(Expression.Lambda<Func<Record, bool>>(condition, Expression.Parameter(typeof(Record), "r")), false);

            return loadRead;
        }
    }
}
