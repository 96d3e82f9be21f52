/*
 * Holds a source location with an optional user name and password. GetCredentials returns null
 * when the user name is null or empty, so callers can skip setting credentials. Otherwise it pairs
 * both values, even with a null password.
 */
using System.Net;

namespace GBU.Downloaders
{
    public class DownloadConfiguration
    {
        public DownloadConfiguration(string location, string username, string password)
        {
            Location = location;
            Username = username;
            Password = password;
        }

        public string Location { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public ICredentials GetCredentials()
        {
            return string.IsNullOrEmpty(Username) ? null : new NetworkCredential(Username, Password);
        }
    }
}
