/*
 * WCF contract of three operations that each return a string: the schema of a named business
 * object, the allowed object names, and adding an attachment.
 */
using System.ServiceModel;

namespace SaaS.WebUI.ServiceAPI
{
    [ServiceContract]
    public interface ISystemData
    {
        [OperationContract]
        string GetAllSchemaForObject(string businessObjectName);

        [OperationContract]
        string GetAllAllowedObjectNames();

        [OperationContract]
        string AddAttachment(AttachmentInfo attachmentInfo);
    }
}
