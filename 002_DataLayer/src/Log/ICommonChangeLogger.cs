/*
 * Contract for logging metadata inserts, updates and deletes, and for writing change-log state
 * entries. Some overloads name the changed item by CLR type and entity names, while others pass
 * read-only metadata or rule definitions. Each write takes the session and a connection, except
 * the first IfNeeded overload, which works through an object transaction. That overload takes a
 * dictionary of data items, whereas the second takes a connection, one object id and its
 * operation.
 */
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Generic;
using DataLayer.Modularization;

namespace DataLayer.Log
{
    public interface ICommonChangeLogger
    {
        void LogInsert(System.Type type, string id, string parentEntityName, ISessionContext session, string newDefinition, IConnection connection);

        void LogInsert(IReadOnlyMetaData metadata, string parentEntityName, ISessionContext session, string newDefinition, IConnection connection, bool toChangeLog);
        void LogInsertWithChangeLog(BusinessRuleDef ruleDef, BusinessRuleDef newMetadata, ISessionContext context, IConnection connection);

        void LogUpdate(DataLayer.Revisions.R1.MetaTypeInfo typeInfo, IReadOnlyMetaData meta, IReadOnlyMetaData oldMeta, string newDefinition, ISessionContext session, IConnection connection);

        void LogUpdate(System.Type type, string entityName, string parentEntityName, ISessionContext context, string newDefinition, IConnection connection);

        void LogDelete(System.Type type, string entityName, string parentEntityName, ISessionContext context, string newDefinition, IConnection connection, object oldMetadata = null);

        /// <summary>
        /// Unlike LogDelete, this takes the affected row count, and its old metadata argument is
        /// required rather than defaulting to null.
        /// </summary>
        void LogDeleteWithChangeLog(System.Type type, string entityName, string parentEntityName, ISessionContext context, string newDefinition, IConnection connection, int affectedRows, object oldMetadata);

        void LogChangeLog(ISessionContext sessionContext, IConnection connection, Dictionary<string, ChangeLogState> changeLogStates);

        /// <summary>
        /// A params form of the dictionary overload that takes change-log states directly, without
        /// keys.
        /// </summary>
        void LogChangeLog(ISessionContext sessionContext, IConnection connection, params ChangeLogState[] changeLogStates);

        void LogChangeLogIfNeeded(ISessionContext sessionContext, ObjectTransaction transaction, Dictionary<string, ChangeLogState> changeLogStates, Dictionary<string, SaveDataItem> dataItems);

        void LogChangeLogIfNeeded(ISessionContext sessionContext, IConnection connection, Dictionary<string, ChangeLogState> changeLogStates, string objectId, ObjectTransaction.ObjectOp objectOp);
    }
}
