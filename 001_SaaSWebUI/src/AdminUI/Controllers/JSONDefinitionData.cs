/*
 * Carries a definition string together with its type and name.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    public class JSONDefinitionData
    {
        public string Type;
        public string Name;
        public string Definition;
    }
}
