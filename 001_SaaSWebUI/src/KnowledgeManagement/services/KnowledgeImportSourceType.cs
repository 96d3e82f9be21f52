/*
 * Source systems a knowledge import session can come from; only NXT.
 */
namespace SaaS.WebUI.KnowledgeManagement.services
{
    public enum KnowledgeImportSourceType
    {
        NXT
    }
}
