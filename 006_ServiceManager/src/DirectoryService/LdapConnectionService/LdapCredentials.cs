/*
 * Holds the settings for reaching an LDAP directory and turns them into a configured
 * LdapConnection. CreateConnection sets the authentication type, protocol version 3, SSL or
 * StartTLS from EncryptionMethod, and network credentials when a user name is present. It never
 * calls Bind.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Net;

namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class LdapCredentials
    {
        public const string SslEncryption = "SSL";
        public const string TlsEncryption = "TLS";

        public string RecId { get; set; }

        public string Server { get; set; }

        public string Domain { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool UserSuppliedPassword { get; set; }

        public bool OpenLdapAuth { get; set; }

        public string AuthType { get; set; }

        public string EncryptionMethod { get; set; }

        public LdapConnection CreateConnection()
        {
            if (string.IsNullOrEmpty(Server))
            {
                throw new InvalidOperationException("The LDAP server is not specified.");
            }

            var connection = new LdapConnection(new LdapDirectoryIdentifier(Server));
            AuthType authType;
            // AuthType is parsed case-insensitively by enum name, so "basic" gives Basic, and
            // numeric strings also parse. An empty or unknown value falls back to Basic when
            // OpenLdapAuth is set, otherwise to Negotiate.
            connection.AuthType = !string.IsNullOrEmpty(AuthType) && Enum.TryParse(AuthType, true, out authType)
                ? authType
                : (OpenLdapAuth ? System.DirectoryServices.Protocols.AuthType.Basic : System.DirectoryServices.Protocols.AuthType.Negotiate);
            connection.SessionOptions.ProtocolVersion = 3;
            // EncryptionMethod is compared case-insensitively with "SSL" and "TLS". Any other
            // value, including null, turns on neither.
            if (string.Equals(EncryptionMethod, SslEncryption, StringComparison.OrdinalIgnoreCase))
            {
                connection.SessionOptions.SecureSocketLayer = true;
            }

            if (!string.IsNullOrEmpty(UserName))
            {
                // The domain is left out when it is empty or OpenLdapAuth is set. For example,
                // user "user1" with domain "corp" gets a domain credential only when OpenLdapAuth
                // is false.
                connection.Credential = string.IsNullOrEmpty(Domain) || OpenLdapAuth
                    ? new NetworkCredential(UserName, Password)
                    : new NetworkCredential(UserName, Password, Domain);
            }

            // StartTLS comes after the protocol version is set to 3, which the StartTLS request
            // needs. A server that refuses the request raises an exception here.
            if (string.Equals(EncryptionMethod, TlsEncryption, StringComparison.OrdinalIgnoreCase))
            {
                connection.SessionOptions.StartTransportLayerSecurity(null);
            }

            return connection;
        }
    }
}
