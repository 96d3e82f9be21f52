/*
 * Lists three states a rebuild can be in: running, completed or failed.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    internal enum RebuildStatus
    {
        Running,
        Completed,
        Failed
    }
}
