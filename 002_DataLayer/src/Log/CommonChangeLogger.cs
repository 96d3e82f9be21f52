using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer.Features;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using SaaS.ComponentConfigDefinition;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.StandardizedMetadata;

namespace DataLayer.Log
{
    /// <summary>
    /// This class provides common change logs.
    /// </summary>
    /// <remarks>
    /// This class is used like static class. Outside of builders may
    /// refer to this class.
    /// </remarks>
    public class CommonChangeLogger : ICommonChangeLogger
    {
        private static object syncObj = new object();

        private static ICommonChangeLogger changeLogger;
        /// <summary>
        /// Gets the instance of <see cref="CommonChangeLogger"/> class.
        /// </summary>
        public static ICommonChangeLogger Instance
        {
            get
            {
                if (changeLogger == null)
                {
                    throw new NullReferenceException("CommonChangeLogger was not initialized yet. Call SetChangeLogger method before use logger.");
                }

                return changeLogger;
            }
        }

        /// <summary>
        /// Sets the common change logger.
        /// </summary>
        /// <remarks>
        /// It is required to set the common change logger before apply the common changes.
        /// </remarks>
        public static void SetChangeLogger(ICommonChangeLogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("Logger can not be null");
            }

            lock (syncObj)
            {
                changeLogger = logger;
            }
        }

        /// <summary>
        /// Logs meta data insert event.
        /// </summary>
        /// <param name="type">Type of the meta data</param>
        /// <param name="id">Meta data id.</param>
        /// <param name="parentEntityName">The parent entity name.</param>
        /// <param name="session">The session context.</param>
        /// <param name="definition">Meta data definition as string value.</param>
        /// <param name="connection">The database connection.</param>
        public void LogInsert(Type type, string id, string parentEntityName, ISessionContext session, string definition, IConnection connection)
        {
            var changeLogger = new MetaDataChangeLogger(type, id, parentEntityName, session.LoginID(), session.SessionId(), definition, connection);
            changeLogger.LogInsert();
        }

        /// <summary>
        /// Logs meta data inserted event.
        /// </summary>
        /// <param name="metadata">Meta data object.</param>
        /// <param name="parentEntityName">The parent entity name.</param>
        /// <param name="session">The session context.</param>
        /// <param name="definition">Meta data definition as string value.</param>
        /// <param name="connection">The database connection.</param>
        /// <param name="toChangeLog">specifies wther to log to change log tables or not.</param>
        public void LogInsert(IReadOnlyMetaData metadata, string parentEntityName, ISessionContext session, string definition, IConnection connection, bool toChangeLog = false)
        {
            var changeLogger = new MetaDataChangeLogger(metadata.GetType(), metadata.Id, parentEntityName, session.LoginID(), session.SessionId(), definition, connection);

            if (toChangeLog)
            {
                var sourceInfo = session.GetSourceInfoFromSessionContext();
                var metadataXml = MetadataStandardizer.NativeToStandard(metadata);
                var metadataT = metadataXml.Name.ToString().Pluralize();

                var newMetadataXml = new XElement(metadataT, metadataXml);
                var oldMetadataXml = new XElement(metadataT);
                var newMetadataString = metadataXml.ToString();
                var diffXml = newMetadataXml.Compare(oldMetadataXml);
                var businessObject = newMetadataXml.ReadBusinessObject();

                ChangeLog cl = new ChangeLog
                {
                    OperationType = "C",
                    ObjectType = metadataXml.Name.ToString(),
                    EntityName = metadata.Id,
                    OldDefinition = "",
                    NewDefinition = newMetadataString,
                    Diff = diffXml.ToString(),
                    SourceChangeId = sourceInfo.SourceChangeId,
                    ToPublish = sourceInfo.ToPublish,
                    ParentEntityName = parentEntityName,
                    BusinessObject = businessObject,
                    TxLinkRecId = sourceInfo.TxId
                };

                ChangeLogger.Log(connection, cl);
            }

            changeLogger.LogInsert();
        }

        /// <summary>
        /// Logs meta data inserted event with change log.
        /// </summary>
        /// <param name="ruleDef">Rule definition object before save.</param>
        /// <param name="newMetadata">The new meta data object.</param>
        /// <param name="context">The session context.</param>
        /// <param name="connection">The database connection.</param>
        /// <remarks>This call will also logs change log</remarks>
        public void LogInsertWithChangeLog(BusinessRuleDef ruleDef, BusinessRuleDef newMetadata, ISessionContext context, IConnection connection)
        {
            var meatChangeLogger = new MetaDataChangeLogger(typeof(BusinessRuleDef), ruleDef.Name, ruleDef.TableRef, context.LoginID(), context.SessionId(), JsonReadWrite.JsonObject.ObjectToJson(ruleDef), connection);

            var metadataXml = MetadataStandardizer.NativeToStandard(newMetadata);

            ChangeLogState changeLogState = new ChangeLogState
            {
                ToLog = true,
                OpType = "C",
                ObjectId = ruleDef.Name,
                ObjectType = MetadataType.BusinessRuleDef.ToString(),
                OldXml = null,
                NewXml = metadataXml,
                OnBusinessObject = metadataXml.ReadBusinessObjectB4Pluralized()
            };

            ChangeLogger.LogChangeLog(context, connection, changeLogState);

            meatChangeLogger.LogInsert();
        }

        /// <summary>
        /// Logs the updated event of a given meta data.
        /// </summary>
        /// <param name="typeInfo">The type info from where the meta data created.</param>
        /// <param name="meta">Meta data object.</param>
        /// <param name="oldMeta">Old meta data.</param>
        /// <param name="newDefinition">Meta data definition as string value.</param>
        /// <param name="session">The session context.</param>
        /// <param name="connection">The database connection.</param>
        public void LogUpdate(MetaTypeInfo typeInfo, IReadOnlyMetaData meta, IReadOnlyMetaData oldMeta, string newDefinition, ISessionContext session, IConnection connection)
        {
            var metaDataChangeLogger = new MetaDataChangeLogger(typeInfo, meta, oldMeta, newDefinition, session, connection);

            if (metaDataChangeLogger.IsLoggable)
            {
                var sourceInfo = session.GetSourceInfoFromSessionContext();
                metaDataChangeLogger.WriteToChangeLog(sourceInfo, oldMeta, connection);
            }

            metaDataChangeLogger.LogUpdate();
        }

        /// <summary>
        /// Logs meta data updated event.
        /// </summary>
        /// <param name="type">Type of the meta data</param>
        /// <param name="entityName">Meta data id.</param>
        /// <param name="parentEntityName">The parent entity name.</param>
        /// <param name="context">The session context.</param>
        /// <param name="newDefinition">Meta data definition as string value.</param>
        /// <param name="connection">The database connection.</param>
        public void LogUpdate(Type type, string entityName, string parentEntityName, ISessionContext context, string newDefinition, IConnection connection)
        {
            var metaChangeLogger = new MetaDataChangeLogger(type, entityName, parentEntityName, context.LoginID(), context.SessionId(), newDefinition, connection);
            metaChangeLogger.LogUpdate();
        }

        /// <summary>
        /// Logs meta data deleted event.
        /// </summary>
        /// <param name="type">Type of the meta data.</param>
        /// <param name="entityName">Meta data id.</param>
        /// <param name="parentEntityName">The parent entity name.</param>
        /// <param name="context">The session context.</param>
        /// <param name="newDefinition">Meta data definition as string value.</param>
        /// <param name="connection">The database connection.</param>
        /// <param name="oldMetadata">Old metadata. Default value is null.</param>
        public void LogDelete(Type type, string entityName, string parentEntityName, ISessionContext context, string newDefinition, IConnection connection, object oldMetadata = null)
        {
            var changeLogger = new MetaDataChangeLogger(type, entityName, parentEntityName, context.LoginID(), context.SessionId(), newDefinition, connection);
            ChangeLogger.LogMetadataDelete(entityName, oldMetadata, context, connection);
            changeLogger.LogDelete();
        }

        /// <summary>
        /// Logs meta data deleted event with change log.
        /// </summary>
        /// <param name="type">Type of the meta data.</param>
        /// <param name="entityName">Meta data id.</param>
        /// <param name="parentEntityName">The parent entity name.</param>
        /// <param name="context">The session context.</param>
        /// <param name="newDefinition">Meta data definition as string value.</param>
        /// <param name="connection">The database connection.</param>
        /// <param name="affectedRows">No of rows affected while delete.</param>
        /// <param name="oldMetadata">Old metadata. Default value is null.</param>
        /// <remarks>This call will also logs change log</remarks>
        public void LogDeleteWithChangeLog(Type type, string entityName, string parentEntityName, ISessionContext context, string newDefinition, IConnection connection, int affectedRows, object oldMetadata = null)
        {
            var changeLogger = new MetaDataChangeLogger(type, entityName, parentEntityName, context.LoginID(), context.SessionId(), newDefinition, connection);

            var metadataXml = MetadataStandardizer.NativeToStandard(oldMetadata);

            ChangeLogState changeLogState = new ChangeLogState
            {
                ToLog = true,
                OpType = "D",
                ObjectId = entityName,
                ObjectType = MetadataType.BusinessRuleDef.ToString(),
                OldXml = metadataXml,
                NewXml = null,
                OnBusinessObject = metadataXml.ReadBusinessObjectB4Pluralized()
            };

            ChangeLogger.LogChangeLog(context, connection, changeLogState);

            if (affectedRows > 0)
            {
                changeLogger.LogDelete();
            }
        }

        /// <summary>
        /// Logs the change logs.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="connection">The database connection.</param>
        /// <param name="changeLogStates">The change log states.</param>
        public void LogChangeLog(ISessionContext sessionContext, IConnection connection, Dictionary<string, ChangeLogState> changeLogStates)
        {
            ChangeLogger.LogChangeLog(sessionContext, connection, changeLogStates);
        }

        /// <summary>
        /// Logs the change logs.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="connection">The database connection.</param>
        /// <param name="changeLogStates">The change log states.</param>
        public void LogChangeLog(ISessionContext sessionContext, IConnection connection, params ChangeLogState[] changeLogStates)
        {
            ChangeLogger.LogChangeLog(sessionContext, connection, changeLogStates);
        }

        /// <summary>
        /// Logs the change log if needed.
        /// </summary>
        /// <param name="sessionContext">Session context</param>
        /// <param name="transaction">The object transaction.</param>
        /// <param name="changeLogStates">The change log states.</param>
        /// <param name="dataItems">Data items updated to database.</param>
        /// <remarks>This must be called after db operations in close of a transaction.</remarks>
        public void LogChangeLogIfNeeded(ISessionContext sessionContext, ObjectTransaction transaction, Dictionary<string, ChangeLogState> changeLogStates, Dictionary<string, SaveDataItem> dataItems)
        {
            ChangeLogger.LogChangeLogIfNeeded(sessionContext, transaction, changeLogStates, dataItems);
        }

        /// <summary>
        /// Logs the change log if needed.
        /// </summary>
        /// <param name="sessionContext">Session context</param>
        /// <param name="connection">The database connection.</param>
        /// <param name="changeLogStates">The change log states.</param>
        /// <param name="objectId">Object id</param>
        /// <param name="objectOp">Object operation.</param>
        /// <remarks>This must be called after db operations in close of a transaction.</remarks>
        public void LogChangeLogIfNeeded(ISessionContext sessionContext, IConnection connection, Dictionary<string, ChangeLogState> changeLogStates, string objectId, ObjectTransaction.ObjectOp objectOp)
        {
            ChangeLogger.LogChangeLogIfNeeded(sessionContext, connection, changeLogStates, objectId, objectOp);
        }
    }
}
