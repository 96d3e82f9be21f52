/*
 * Declares an empty Workflow handler that takes all its behavior from SaaSWebHandler.
 */
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.BPE.handlers
{
    public class Workflow : SaaSWebHandler
    {
    }
}
