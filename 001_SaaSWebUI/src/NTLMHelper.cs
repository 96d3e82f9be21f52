/*
 * Declares a public class that has no members.
 */
using System.Web;

namespace SaaS.WebUI
{
    public class NTLMHelper
    {
    }
}
