/*
 * Builds a NetworkCredential from a user name that may carry a domain; a null or empty name gives
 * null.
 */
using System.Net;

namespace ScriptActionAPI.Web
{
    public static class WebServiceFactory
    {
        public static NetworkCredential GetNetworkCredential(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }

            string domain = null;
            string user = userName;
            int separator = userName.IndexOf('\\');
            if (separator > 0)
            {
                domain = userName.Substring(0, separator);
                user = userName.Substring(separator + 1);
            }
            else
            {
                separator = userName.IndexOf('@');
                if (separator > 0)
                {
                    domain = userName.Substring(separator + 1);
                    user = userName.Substring(0, separator);
                }
            }

            return domain == null ? new NetworkCredential(user, password) : new NetworkCredential(user, password, domain);
        }
    }
}
