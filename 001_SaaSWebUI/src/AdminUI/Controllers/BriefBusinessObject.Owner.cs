/*
 * Adds a public nullable ownership flag, isFrsOwned, to BriefBusinessObject.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class BriefBusinessObject
    {
        public bool? isFrsOwned;
    }
}
