/*
 * Enumerates three object reference kinds: This, Other and Related.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class ValidateOnSave
    {
        public enum ObjectReference
        {
            This, Other, Related
        }
    }
}
