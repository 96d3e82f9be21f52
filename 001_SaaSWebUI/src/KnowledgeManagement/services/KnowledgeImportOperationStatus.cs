/*
 * Status stored by name in an import item's OperationStatus field.
 */
namespace SaaS.WebUI.KnowledgeManagement.services
{
    public enum KnowledgeImportOperationStatus
    {
        New,
        Update
    }
}
