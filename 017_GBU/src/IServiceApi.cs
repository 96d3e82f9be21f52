/*
 * Declares the remote calls that resolve references, search, create and update objects, and assign
 * roles. Every method takes a session key first, and most take a tenant id second. In the pipeline
 * code, PipelineManager passes the session's ApplicationID as that tenant id.
 */
using System.Collections.Generic;
using GBU.ServiceApi;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.MetaDataDefinition.Revisions.R1.ReadOnly;

namespace GBU
{
    public interface IServiceApi
    {
        ReferenceValues GetReferenceLinksIds(string sessionKey, string tenantId, IEnumerable<string> searchValues, string seachColumnName, string tableRef);

        CommandResponse CreateObjectOrdered(string sessionKey, string tenantId, CommandData commandData);

        CommandResponse UpdateObject(string sessionKey, string tenantId, CommandData commandData);

        Dictionary<string, string> Search(string sessionKey, string applicationId, string targetObjectName, string searchColumn, IEnumerable<string> searchValues);

        Dictionary<string, string> SearchByUniqueKeys(string sessionKey, string tenantId, string targetObjectName, Dictionary<string, Dictionary<string, UniqueKeyContainer>> uniqueKeys);

        /// <summary>
        /// PipelineManager treats a null or empty result as no match and creates a new object; any
        /// other value becomes the ObjectId of an update.
        /// </summary>
        string SearchByUniqueKey(string sessionKey, string tenantId, string targetObjectName, Dictionary<string, UniqueKeyContainer> uniqueKey);

        List<int> SetRoleAssignments(string sessionKey, string tenantId, string usersTableRef, string userRecId, List<string> roleRecIds, bool clearExistingAssignments);

        List<int> SetRoleAssignments(string sessionKey, string tenantId, string userRecId, List<string> roleRecIds, bool clearExistingAssignments);

        IRelationshipMetaData GetRelationshipBetweenObjects(string sessionKey, string tenantId, string tableRef, string relatedObjectTableRef);
    }
}
