/*
 * Holds the field name "RecId" used to identify issue records.
 */
namespace SaaS.WebUI.Services
{
    public static class Consts
    {
        public const string IssueRecId = "RecId";
    }
}
