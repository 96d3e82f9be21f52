/*
 * Prepares change-log state for inserts, updates and deletes of object matching definitions by
 * asking ChangeLogHelper whether the named object needs logging for that operation. When logging
 * is needed, each method reads the record's XML through DataAccess on the caller's connection. The
 * insert path stores that XML as NewXml, and the update and delete paths store it as OldXml. The
 * read captures the record as it stands when called, so the caller decides whether it sees the
 * state before or after their write.
 */
using DataLayer;
using SaaS.WebUI.MetadataServices;
using ServiceManager.Logging;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.Search
{
    public static class ObjectMatchingChangeLoggerHelper
    {
        public static ChangeLogState InsertObjectMatching(ISessionContext context, IConnection conn, string name)
        {
            var data = new DataAccess();
            var changeLogState = ChangeLogHelper.IsChangeLogRequired(
                context,
                "insert",
                name,
                "Bradalin_def_object_matching#",
                false);

            if (changeLogState.ToLog)
            {
                // Bo and ObjectId come from the state returned above. When no log is needed, the
                // read is skipped and the XML stays unset.
                changeLogState.NewXml = data.Get(conn, changeLogState.Bo, changeLogState.ObjectId);
            }

            return changeLogState;
        }

        public static ChangeLogState UpdateObjectMatching(ISessionContext context, IConnection conn, string name)
        {
            var data = new DataAccess();
            var changeLogState = ChangeLogHelper.IsChangeLogRequired(
                context,
                "update",
                name,
                "Bradalin_def_object_matching#",
                false);

            if (changeLogState.ToLog)
            {
                changeLogState.OldXml = data.Get(conn, changeLogState.Bo, changeLogState.ObjectId);
            }

            return changeLogState;
        }

        public static ChangeLogState DeleteObjectMatching(ISessionContext context, IConnection conn, string name)
        {
            var data = new DataAccess();
            var changeLogState = ChangeLogHelper.IsChangeLogRequired(
                context,
                "delete",
                name,
                "Bradalin_def_object_matching#",
                false);

            if (changeLogState.ToLog)
            {
                changeLogState.OldXml = data.Get(conn, changeLogState.Bo, changeLogState.ObjectId);
            }

            return changeLogState;
        }
    }
}
