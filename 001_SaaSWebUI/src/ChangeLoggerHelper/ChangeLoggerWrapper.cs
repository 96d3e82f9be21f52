/*
 * Adapts static change-log helpers and the data layer to the IChangeLogger interface, so callers
 * depend only on the interface; each method forwards its arguments unchanged and returns the
 * helper's result.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using SaaS.WebUI.MetadataServices;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.ChangeLoggerHelper
{
    public class ChangeLoggerWrapper : IChangeLogger
    {
        public bool IsChangeLogRequired(ISessionContext context, string opType, string objectId, string objectType, out ChangeLogState changeLogState)
        {
            return ChangeLogHelper.IsChangeLogRequired(context, opType, objectId, objectType, out changeLogState);
        }

        public void LogChangeLog(ISessionContext sessionContext, IConnection connection, params ChangeLogState[] changeLogStates)
        {
            ChangeLogger.LogChangeLog(sessionContext, connection, changeLogStates);
        }

        /// <summary>
        /// Both reads create a new DataAccess per call and differ only in key shape: a single
        /// primary-key value here, a dictionary of key values in Get.
        /// </summary>
        public XElement GetXml(IConnection connection, BusinessObjectDefinition bo, object primaryKeyValue)
        {
            return new DataAccess().Get(connection, bo, primaryKeyValue);
        }

        public XElement Get(IConnection connection, BusinessObjectDefinition bo, Dictionary<string, object> primaryKeyValue)
        {
            return new DataAccess().Get(connection, bo, primaryKeyValue);
        }

        public void SetTxIdInSessionContext(ISessionContextEx sessionContext)
        {
            ChangeLogger.SetTxIdInSessionContext(sessionContext);
        }
    }
}
