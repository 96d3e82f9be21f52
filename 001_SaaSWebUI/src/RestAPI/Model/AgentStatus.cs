/*
 * Agent states; Pending is zero, so an unset AgentStatus equals Pending.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public enum AgentStatus
    {
        Pending, Failed, Success
    }
}
