/*
 * Reads single sign-on settings from the application configuration. SsoAuthSection maps the
 * section's attributes and its three handler child elements, each of which carries a required url.
 * The static SsoAuthenticationConfiguration fetches the section once, when the type is first used,
 * and exposes each value. CacheTimeoutMins falls back to 0 when the section is absent, while the
 * other accessors throw InvalidOperationException. It also loads a PFX certificate from the
 * application base directory, using the configured password.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace DataLayer.Security.Sso
{
    public class SsoAuthSection : ConfigurationSection
    {
        /// <summary>
        /// These constants are the XML attribute and element names inside the section; renaming one
        /// changes what the configuration must contain.
        /// </summary>
        private const string CacheTimeoutPropName = "cacheTimeoutMins";
        private const string SsoLoginHandlerPropName = "ssoLoginHandler";
        private const string OpenIdPropName = "OpenIdHandler";
        private const string SamlAssertionPropName = "SamlAssertionHandler";
        private const string OpenIdConnectPropName = "OidcAuthResultHandler";
        private const string RelayStateCookieNameProp = "relayStateCookie";
        private const string RelayStateLifetimePropName = "relayStateLifetimeMins";
        private const string OIDCAuthStateCookieNameProp = "oidcAuthStateCookie";
        private const string CertPasswordPropName = "certificatePassword";
        /// <summary>
        /// DefaultValue must be a compile-time constant, which is why the defaults below live in
        /// const fields of SsoAuthenticationConfiguration.
        /// </summary>
        [ConfigurationProperty(CacheTimeoutPropName, DefaultValue = 0, IsRequired = false)]
        public int CacheTimeoutMins
        {
            get { return (int)this[CacheTimeoutPropName]; }
            set { this[CacheTimeoutPropName] = value; }
        }
        /// <summary>
        /// Cookie used to store the state when doing OIDC authentication against the IP
        /// </summary>
        [ConfigurationProperty(OIDCAuthStateCookieNameProp, DefaultValue = SsoAuthenticationConfiguration.DefaultOIDCAuthStateCookieName, IsRequired = false)]
        public string OIDCAuthStateCookie
        {
            get { return (string)this[OIDCAuthStateCookieNameProp]; }
            set { this[OIDCAuthStateCookieNameProp] = value; }
        }

        /// <summary>
        ///     The name of the cookie that temporarily stores the relay state value
        ///     of the SAML assertion, between the time the assertion comes back from
        ///     the IP, and the time the authentication is succesfully completed and
        ///     the sso authentication cookie put in place.
        /// </summary>
        [ConfigurationProperty(RelayStateCookieNameProp, DefaultValue = SsoAuthenticationConfiguration.DefaultRelayStateCookieName, IsRequired = false)]
        public string RelayStateCookie
        {
            get { return (string)this[RelayStateCookieNameProp]; }
            set { this[RelayStateCookieNameProp] = value; }
        }

        /// <summary>
        /// Defaults to DefaultRelayStateLifetimeMins, 15, when the attribute is omitted.
        /// </summary>
        [ConfigurationProperty(RelayStateLifetimePropName, DefaultValue = SsoAuthenticationConfiguration.DefaultRelayStateLifetimeMins, IsRequired = false)]
        public int RelayStateCookieLifetimeMins
        {
            get { return (int)this[RelayStateLifetimePropName]; }
            set { this[RelayStateLifetimePropName] = value; }
        }

        /// <summary>
        /// Required with no default, so a section without it fails when the configuration system
        /// reads the section.
        /// </summary>
        [ConfigurationProperty(SsoLoginHandlerPropName, IsRequired = true)]
        public string SsoLoginHandler
        {
            get { return (string)this[SsoLoginHandlerPropName]; }
            set { this[SsoLoginHandlerPropName] = value; }
        }

        /// <summary>
        /// Falls back to DefaultCertPassword when the attribute is absent.
        /// </summary>
        [ConfigurationProperty(CertPasswordPropName, DefaultValue = SsoAuthenticationConfiguration.DefaultCertPassword, IsRequired = false)]
        public string CertificatePassword
        {
            get { return (string)this[CertPasswordPropName]; }
            set { this[CertPasswordPropName] = value; }
        }

        /// <summary>
        /// The handler elements are optional child elements; each one that is present must carry a
        /// url attribute.
        /// </summary>
        [ConfigurationProperty(OpenIdPropName)]
        public HandlerElement OpenIdHandler
        {
            get { return (HandlerElement)this[OpenIdPropName]; }
            set { this[OpenIdPropName] = value; }
        }

        [ConfigurationProperty(SamlAssertionPropName)]
        public HandlerElement SamlAssertionHandler
        {
            get { return (HandlerElement)this[SamlAssertionPropName]; }
            set { this[SamlAssertionPropName] = value; }
        }

        [ConfigurationProperty(OpenIdConnectPropName)]
        public HandlerElement OidcConnectHandler
        {
            get { return (HandlerElement)this[OpenIdConnectPropName]; }
            set { this[OpenIdConnectPropName] = value; }
        }

    }

    public class HandlerElement : ConfigurationElement
    {
        [ConfigurationProperty("url", IsRequired = true)]
        public string Url
        {
            get { return (string)this["url"]; }
            set { this["url"] = value; }
        }
    }

    public static class SsoAuthenticationConfiguration
    {
        /// <summary>
        /// Evaluated once during type initialization. A missing section yields null, which the
        /// accessors check; a section of another type makes the cast throw, which surfaces as a
        /// type initialization failure on first use.
        /// </summary>
        private static SsoAuthSection configSection = (SsoAuthSection)ConfigurationManager.GetSection(ssoSectionName);
        private const string ssoSectionName = "SsoAuthenticationSaaS";
        private const string privateCertFileName = "sp.pfx";
        
        /// <summary>
        /// Declared internal const so SsoAuthSection's attribute arguments can reference them.
        /// </summary>
        internal const string DefaultRelayStateCookieName = "SSOR";
        internal const string DefaultOIDCAuthStateCookieName = "OIDCAuthStateCookieName";
        internal const int DefaultRelayStateLifetimeMins = 15;
        internal const string DefaultCertPassword = "password";

        /// <summary>
        /// Reads the certificate password from configuration, so it throws
        /// InvalidOperationException when the section is missing, before any file access.
        /// </summary>
        public static X509Certificate2 GetTenantUtilityCertificate()
        {
            var certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, privateCertFileName);
            return LoadCertificate(certPath, CertificatePassword);
        }

        /// <summary>
        /// Precondition: the file must exist, otherwise ArgumentException. A load failure is
        /// rethrown as ArgumentException that carries only the original message, not the original
        /// exception.
        /// </summary>
        private static X509Certificate2 LoadCertificate(string fileName, string password)
        {
            if (!File.Exists(fileName))
            {
                throw new ArgumentException("The certificate file " + fileName + " doesn't exist.");
            }

            try
            {
                // Exportable allows the private key to be exported later; MachineKeySet stores the
                // key in the machine store instead of the current user's profile.
                var cert = new X509Certificate2(fileName, password, 
                                                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet);
                return cert;
            }
            catch (Exception e)
            {
                throw new ArgumentException("The certificate file " + fileName + " couldn't be loaded - " + e.Message);
            }
        }

        /// <summary>
        /// The only accessor that tolerates a missing section, returning 0, which matches the
        /// attribute's own default.
        /// </summary>
        public static int CacheTimeoutMins
        {
            get
            {
                if (configSection == null)
                {
                    return 0;
                }
                return configSection.CacheTimeoutMins;
            }
        }

        /// <summary>
        /// This and the following accessors throw when the section is missing instead of returning
        /// a default; a present section supplies the attribute defaults for optional values.
        /// </summary>
        public static string RelayStateCookieName
        {
            get
            {
                if (configSection == null)
                {
                    throw new InvalidOperationException("SSO configuration not initialized.");
                }
                return configSection.RelayStateCookie;
            }
        }
        public static string OIDCAuthStateCookieName
        {
            get
            {
                if (configSection == null)
                {
                    throw new InvalidOperationException("SSO configuration not initialized.");
                }
                return configSection.OIDCAuthStateCookie;
            }
        }

        public static int RelayStateLifetimeMins
        {
            get
            {
                if (configSection == null)
                {
                    throw new InvalidOperationException("SSO configuration not initialized.");
                }
                return configSection.RelayStateCookieLifetimeMins;
            }
        }

        public static string SsoLoginHandler
        {
            get
            {
                if (configSection == null)
                {
                    throw new InvalidOperationException("SSO configuration not initialized.");
                }
                return configSection.SsoLoginHandler;
            }
        }

        /// <summary>
        /// Private; used only by GetTenantUtilityCertificate.
        /// </summary>
        private static string CertificatePassword
        {
            get
            {
                if (configSection == null)
                {
                    throw new InvalidOperationException("SSO configuration not initialized.");
                }
                return configSection.CertificatePassword;
            }
        }

        /// <summary>
        /// The handler accessors also check the child element itself before reading its url.
        /// </summary>
        public static string OpenIdResultHandler
        {
            get
            {
                if (configSection == null || configSection.OpenIdHandler == null)
                {
                    throw new InvalidOperationException("SSO configuration not initialized.");
                }
                return configSection.OpenIdHandler.Url;
            }
        }

        public static string SamlAssertionHandler
        {
            get
            {
                if (configSection == null || configSection.SamlAssertionHandler == null)
                {
                    throw new InvalidOperationException("SSO configuration not initialized.");
                }
                return configSection.SamlAssertionHandler.Url;
            }
        }

        public static string OidcAuthResultHandler
        {
            get
            {

                if (configSection == null || configSection.OidcConnectHandler == null)
                {
                    throw new InvalidOperationException("SSO configuration not initialized.");
                }
                return configSection.OidcConnectHandler.Url;
            }
        }

    }
}
