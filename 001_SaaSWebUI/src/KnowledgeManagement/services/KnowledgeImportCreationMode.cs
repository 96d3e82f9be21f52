/*
 * Creation mode passed to import calls: NotDefined or Update.
 */
namespace SaaS.WebUI.KnowledgeManagement.services
{
    public enum KnowledgeImportCreationMode
    {
        NotDefined,
        Update
    }
}
