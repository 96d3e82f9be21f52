/*
 * Reads custom LDAP settings from the application configuration section named
 * CustomLDAPAuthConfiguration. CustomLDAPAuthSection maps the section's attributes to typed
 * properties with defaults; CustomLDAPConfiguration loads the section once in its static
 * constructor and serves it through instance properties. Callers can test IsDefined first, since
 * every property throws InvalidOperationException when the section is missing.
 */
using static DataLayer.Security.Authorization;
using System;
using System.Security.Principal;
using System.DirectoryServices.Protocols;
using System.Configuration;
using Logging;


namespace DataLayer.Security
{
    /// <summary>
    /// Server is the only required attribute; Port, AuthType and ProtocolVersion take defaults from
    /// CustomLDAPConfiguration, while RegExUserPattern and UserDN are null when left out.
    /// </summary>
    class CustomLDAPAuthSection : ConfigurationSection
    {
        const string ServerPropName = "Server";
        const string PortPropName = "Port";
        const string AuthTypePropName = "AuthType";
        const string RegExUserPatternPropName = "RegExUserPattern";
        const string UserDNPropName = "UserDN";
        const string ProtocolVersionPropName = "ProtocolVersion";

        [ConfigurationProperty(ServerPropName, IsRequired = true)]
        public string Server
        {
            get
            {
                return (string)this[ServerPropName];
            }
            set
            {
                this[ServerPropName] = value;
            }
        }

        /// <summary>
        /// Defaults to 389, the standard LDAP port.
        /// </summary>
        [ConfigurationProperty(PortPropName, DefaultValue = CustomLDAPConfiguration.DefaultPort, IsRequired = false)]
        public int Port
        {
            get
            {
                return (int)this[PortPropName];
            }
            set
            {
                this[PortPropName] = value;
            }
        }

        /// <summary>
        /// AuthType is System.DirectoryServices.Protocols.AuthType; Basic is the default.
        /// </summary>
        [ConfigurationProperty(AuthTypePropName, DefaultValue = CustomLDAPConfiguration.DefaultAuthType, IsRequired = false)]
        public AuthType AuthType
        {
            get
            {
                return (AuthType)this[AuthTypePropName];
            }
            set
            {
                this[AuthTypePropName] = value;
            }
        }

        [ConfigurationProperty(RegExUserPatternPropName, IsRequired = false)]
        public string RegExUserPattern
        {
            get
            {
                return (string)this[RegExUserPatternPropName];
            }
            set
            {
                this[RegExUserPatternPropName] = value;
            }
        }

        [ConfigurationProperty(UserDNPropName, IsRequired = false)]
        public string UserDN
        {
            get
            {
                return (string)this[UserDNPropName];
            }
            set
            {
                this[UserDNPropName] = value;
            }
        }

        /// <summary>
        /// Defaults to 3, the LDAP version 3 protocol.
        /// </summary>
        [ConfigurationProperty(ProtocolVersionPropName, DefaultValue = CustomLDAPConfiguration.DefaultVersion, IsRequired = false)]
        public int ProtocolVersion
        {
            get
            {
                return (int)this[ProtocolVersionPropName];
            }
            set
            {
                this[ProtocolVersionPropName] = value;
            }
        }
    }

    class CustomLDAPConfiguration
    {
        public const int DefaultPort = 389;
        public const AuthType DefaultAuthType = AuthType.Basic;
        public const int DefaultVersion = 3;

        const string LDAPSectionName = "CustomLDAPAuthConfiguration";
        /// <summary>
        /// Set once per process by the static constructor; null when the configuration has no
        /// section of that name.
        /// </summary>
        static readonly CustomLDAPAuthSection ConfigSection;

        static CustomLDAPConfiguration()
        {
            // The cast throws InvalidCastException if that section name is registered with a
            // different section type.
            ConfigSection = (CustomLDAPAuthSection)ConfigurationManager.GetSection(LDAPSectionName);
        }

        public string Server 
        { 
            get
            {
                // Guards each read so a missing section gives a clear InvalidOperationException
                // instead of a NullReferenceException.
                CheckConfigSection();
                return ConfigSection.Server;
            }
        }

        public int Port 
        {
            get
            {
                CheckConfigSection();
                return ConfigSection.Port;
            }
        }

        public AuthType AuthType
        {
            get
            {
                CheckConfigSection();
                return ConfigSection.AuthType;
            }
        }

        public string RegExUserPattern
        {
            get
            {
                CheckConfigSection();
                return ConfigSection.RegExUserPattern;
            }
        }

        public string UserDN
        {
            get
            {
                CheckConfigSection();
                return ConfigSection.UserDN;
            }
        }

        public int ProtocolVersion
        {
            get
            {
                CheckConfigSection();
                return ConfigSection.ProtocolVersion;
            }
        }

        /// <summary>
        /// Lets callers test for the section without triggering the exception the instance
        /// properties throw.
        /// </summary>
        public static bool IsDefined
        {
            get
            {
                return ConfigSection != null;
            }
        }

        private static void CheckConfigSection()
        {
            if (ConfigSection == null)
            {
                throw new InvalidOperationException("Custom LDAP configuration is not initialized");
            }
        }
    }
}
