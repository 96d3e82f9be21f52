using System;
using System.Net;

namespace SaaS.Shared.Net
{
    public static class NetworkCredentialsHelper
    {
        public static NetworkCredential CreateNetworkCredentials(string userName, string password)
        {
            userName = userName ?? string.Empty;

            var backslash = userName.IndexOf('\\');
            // A leading backslash is not split, so the whole name stays the user.
            if (backslash > 0)
            {
                return new NetworkCredential(userName.Substring(backslash + 1), password, userName.Substring(0, backslash));
            }

            return new NetworkCredential(userName, password);
        }
    }
}
