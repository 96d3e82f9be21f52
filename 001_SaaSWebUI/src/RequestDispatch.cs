/*
 * Static class RequestDispatch, with no members, in the SaaS.WebUI namespace.
 */
namespace SaaS.WebUI
{
    public static class RequestDispatch
    {
    }
}
