/*
 * WCF service contract for uploading knowledge-base content. AuthenticateUser takes credentials
 * and a tenant id. Most other operations take a session key and a tenant id, covering role
 * selection, listing allowed objects, searching, reading object schemas, creating objects and
 * adding article content and attachments. StartImportSession takes a host id and source type
 * instead of a tenant. CreateObject also reports through isImportedBefore whether the item was
 * imported earlier. GetActiveTenantDisplayNames, GetBuildVersion and Ping take no arguments.
 */
using System.Collections.Generic;
using System.ServiceModel;
using DataLayer;
using SaaS.WebUI.MetaObject;
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.KnowledgeManagement.services
{
    [ServiceContract]
    public interface IKBUpload
    {
        [OperationContract]
        string AuthenticateUser(string userName, string password, string tenantId);

        [OperationContract]
        List<NameDisplayPair> GetRolesForUser(string sessionKey, string tenantId);

        [OperationContract]
        string SetRoleForUserSession(string sessionKey, string tenantId, string roleName);

        [OperationContract]
        List<string> GetAllAllowedObjectNames(string sessionKey, string tenantId);

        [OperationContract]
        List<List<WebServiceBusinessObject>> Search(string sessionKey, string tenantId, ObjectQueryDefinition query);

        [OperationContract]
        string GetSchemaForObject(string sessionKey, string tenantId, string objectName);

        [OperationContract]
        string CreateObject(string sessionKey, string tenantId, ObjectCommandData commandData, KnowledgeImportCreationMode creationMode, out bool isImportedBefore);

        [OperationContract]
        void AddArticleContent(string sessionKey, string tenantId, ObjectCommandData commandData, KnowledgeImportCreationMode creationMode);

        [OperationContract]
        string AddAttachment(string sessionKey, string tenantId, ObjectAttachmentCommandData commandData, KnowledgeImportCreationMode creationMode, string historyItemID);

        [OperationContract]
        List<NameDisplayPair> GetActiveTenantDisplayNames();

        [OperationContract]
        string GetBuildVersion();

        [OperationContract]
        bool Ping();

        [OperationContract]
        string StartImportSession(string sessionKey, string hostId, KnowledgeImportSourceType sourceType);
    }
}
