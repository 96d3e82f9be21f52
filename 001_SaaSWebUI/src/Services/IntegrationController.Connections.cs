/*
 * Finds a connection by name, ignoring case, in the list getConnections returns with passwords
 * included. It returns the first match and throws ArgumentException when nothing matches.
 */
using System;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        public static ConnectionInfo getConnectionInfoByName(string name, ISessionContext context)
        {
            var connection = getConnections(context, string.Empty, PasswordFieldBehavior.Include)
                .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (connection == null)
            {
                throw new ArgumentException(string.Format("Connection '{0}' is not found", name), nameof(name));
            }
            return connection;
        }
    }
}
