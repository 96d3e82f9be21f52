/*
 * Declares a change-log contract: a check that also yields a ChangeLogState through an out
 * parameter, logging of any number of states on a connection, XML retrieval of a business object
 * by one key value or by a key dictionary, and an operation on an extended session context.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using SaaS.WebUI.MetadataServices;

namespace SaaS.WebUI.ChangeLoggerHelper
{
    public interface IChangeLogger
    {
        bool IsChangeLogRequired(ISessionContext context, string opType, string objectId, string objectType, out ChangeLogState changeLogState);

        void LogChangeLog(ISessionContext sessionContext, IConnection connection, params ChangeLogState[] changeLogStates);

        XElement GetXml(IConnection connection, BusinessObjectDefinition bo, object primaryKeyValue);

        XElement Get(IConnection connection, BusinessObjectDefinition bo, Dictionary<string, object> primaryKeyValue);

        void SetTxIdInSessionContext(ISessionContextEx sessionContext);
    }
}
