/*
 * Typed classes over three configuration sections: one names business object cache keys, one holds
 * loader and skin settings, and one lists URLs for the security controller's authorization, CSRF,
 * session, basic-auth and framing rules. Each property reads and writes the element indexer under
 * the name in its ConfigurationProperty attribute, so both strings must match. Collections
 * identify entries through GetElementKey. SecurityControllerConfiguration copies the security
 * section's URL lists into plain arrays and a Url-to-redirect dictionary, and lets internal code
 * merge in more entries.
 */
using System.Configuration;
using System.Linq;
using HEAT.WebUI.Cache;

namespace SaaS.WebUI.ConfigSections
{
    public class BusinessObjectCacheKeySection : ConfigurationSection
    {
        /// <summary>
        /// Required, so loading the section fails with a configuration error if the CacheKeys
        /// element is absent.
        /// </summary>
        [ConfigurationProperty("CacheKeys", IsRequired = true)]
        public BOCacheKeyElementCollection CacheKeys
        {
            get { return (BOCacheKeyElementCollection)this["CacheKeys"]; }
        }
    }

    public class BOCacheKeyElementCollection : ConfigurationElementCollection<string, BOCacheKeyElement>
    {
        /// <summary>
        /// Identifies an entry by table and item type together, e.g. TableRef Incident with
        /// CacheItemType List gives the key "Incident-List", so one table can have several entries
        /// that differ only in CacheItemType.
        /// </summary>
        protected override string GetElementKey(BOCacheKeyElement element)
        {
            return $"{element.TableRef}-{element.CacheItemType}";
        }
    }

    public class BOCacheKeyElement : ConfigurationElement
    {
        [ConfigurationProperty("TableRef", IsRequired = true)]
        public string TableRef
        {
            get { return (string)this["TableRef"]; }
            set { this["TableRef"] = value; }
        }

        [ConfigurationProperty("CacheItemType", IsRequired = true)]
        public string CacheItemType
        {
            get { return (string)this["CacheItemType"]; }
            set { this["CacheItemType"] = value; }
        }

        [ConfigurationProperty("TrackChildUpdates", IsRequired = false, DefaultValue = false)]
        public bool TrackChildUpdates
        {
            get { return (bool) this["TrackChildUpdates"]; }
            set { this["TrackChildUpdates"] = value; }
        }

        [ConfigurationProperty("Keys", IsRequired = true)]
        public BOCacheKeyNameElementCollection Keys
        {
            get { return (BOCacheKeyNameElementCollection)this["Keys"]; }
        }
    }

    public class BOCacheKeyNameElementCollection : ConfigurationElementCollection<string, BOCacheKeyNameElement>
    {
        protected override string GetElementKey(BOCacheKeyNameElement element)
        {
            // Names only need to be distinct within one cache key entry, since each entry owns its
            // own Keys collection.
            return element.Name;
        }
    }

    public class BOCacheKeyNameElement : ConfigurationElement
    {
        [ConfigurationProperty("Name", IsRequired = true)]
        public string Name
        {
            get { return (string)this["Name"]; }
            set { this["Name"] = value; }
        }

        [ConfigurationProperty("LanguageSpecific", IsRequired = false, DefaultValue = true)]
        public bool LanguageSpecific
        {
            get { return (bool)this["LanguageSpecific"]; }
            set { this["LanguageSpecific"] = value; }
        }
    }

    /// <summary>
    /// Loader is optional; when it is absent, the configuration system supplies an element whose
    /// properties return the defaults declared below.
    /// </summary>
    public class LoaderConfigurationSection : ConfigurationSection
    {
        [ConfigurationProperty("Loader", IsRequired = false)]
        public LoaderElement Loader
        {
            get { return (LoaderElement)this["Loader"]; }
            set { this["Loader"] = value; }
        }
    }

    /// <summary>
    /// String settings default to empty strings rather than null, except SkinFolder, DefaultSkinID
    /// and CompatibilityMode, which carry their own defaults, so callers can test for an empty
    /// value when an attribute is left out.
    /// </summary>
    public class LoaderElement : ConfigurationElement
    {
        [ConfigurationProperty("StartProfile", IsRequired = false, DefaultValue = "")]
        public string StartProfile
        {
            get { return (string)this["StartProfile"]; }
            set { this["StartProfile"] = value; }
        }

        [ConfigurationProperty("AppTemplate", IsRequired = false, DefaultValue = "")]
        public string AppTemplate
        {
            get { return (string)this["AppTemplate"]; }
            set { this["AppTemplate"] = value; }
        }

        [ConfigurationProperty("DefaultRole", IsRequired = false, DefaultValue = "")]
        public string DefaultRole
        {
            get { return (string)this["DefaultRole"]; }
            set { this["DefaultRole"] = value; }
        }

        [ConfigurationProperty("EnableSkinSupport", IsRequired = false, DefaultValue = false)]
        public bool EnableSkinSupport
        {
            get { return (bool)this["EnableSkinSupport"]; }
            set { this["EnableSkinSupport"] = value; }
        }

        [ConfigurationProperty("EnableTenantSkinSupport", IsRequired = false, DefaultValue = false)]
        public bool EnableTenantSkinSupport
        {
            get { return (bool)this["EnableTenantSkinSupport"]; }
            set { this["EnableTenantSkinSupport"] = value; }
        }

        [ConfigurationProperty("SkinStartProfile", IsRequired = false, DefaultValue = "")]
        public string SkinStartProfile
        {
            get { return (string)this["SkinStartProfile"]; }
            set { this["SkinStartProfile"] = value; }
        }

        [ConfigurationProperty("SkinAppTemplate", IsRequired = false, DefaultValue = "")]
        public string SkinAppTemplate
        {
            get { return (string)this["SkinAppTemplate"]; }
            set { this["SkinAppTemplate"] = value; }
        }

        /// <summary>
        /// An application-relative virtual path; the default points at a skins folder under the
        /// site root.
        /// </summary>
        [ConfigurationProperty("SkinFolder", IsRequired = false, DefaultValue = "~/skins/")]
        public string SkinFolder
        {
            get { return (string)this["SkinFolder"]; }
            set { this["SkinFolder"] = value; }
        }

        [ConfigurationProperty("DefaultSkinID", IsRequired = false, DefaultValue = "default")]
        public string DefaultSkinID
        {
            get { return (string)this["DefaultSkinID"]; }
            set { this["DefaultSkinID"] = value; }
        }

        [ConfigurationProperty("CompatibilityMode", IsRequired = false, DefaultValue = "full")]
        public string CompatibilityMode
        {
            get { return (string)this["CompatibilityMode"]; }
            set { this["CompatibilityMode"] = value; }
        }

        [ConfigurationProperty("EnableRoleSwitch", IsRequired = false, DefaultValue = false)]
        public bool EnableRoleSwitch
        {
            get { return (bool)this["EnableRoleSwitch"]; }
            set { this["EnableRoleSwitch"] = value; }
        }

        [ConfigurationProperty("OnPremiseView", IsRequired = false, DefaultValue = false)]
        public bool OnPremiseView
        {
            get { return (bool)this["OnPremiseView"]; }
            set { this["OnPremiseView"] = value; }
        }
    }

    /// <summary>
    /// Authorize and AuthorizeAllowPass are required; the other URL lists may be left out of the
    /// section.
    /// </summary>
    public class SecurityControllerSection : ConfigurationSection
    {
        [ConfigurationProperty("Authorize", IsRequired = true)]
        public SecurityControllerElementCollection Authorize
        {
            get { return (SecurityControllerElementCollection)this["Authorize"]; }
        }

        [ConfigurationProperty("AuthorizeExclusions", IsRequired = false)]
        public SecurityControllerElementCollection AuthorizeExclusions
        {
            get { return (SecurityControllerElementCollection)this["AuthorizeExclusions"]; }
        }

        [ConfigurationProperty("AuthorizeRedirectPage", IsRequired = false)]
        public SecurityControllerElementCollection AuthorizeRedirectPage
        {
            get { return (SecurityControllerElementCollection)this["AuthorizeRedirectPage"]; }
        }

        [ConfigurationProperty("AuthorizeAllowPass", IsRequired = true)]
        public SecurityControllerElementCollection AuthorizeAllowPass
        {
            get { return (SecurityControllerElementCollection)this["AuthorizeAllowPass"]; }
        }

        [ConfigurationProperty("AuthorizeAllowNoRole", IsRequired = false)]
        public SecurityControllerElementCollection AuthorizeAllowNoRole
        {
            get { return (SecurityControllerElementCollection)this["AuthorizeAllowNoRole"]; }
        }

        [ConfigurationProperty("DisableCSRFValidation", IsRequired = false)]
        public SecurityControllerElementCollection DisableCSRFValidation
        {
            get { return (SecurityControllerElementCollection)this["DisableCSRFValidation"]; }
        }

        [ConfigurationProperty("DoNotRefreshSession", IsRequired = false)]
        public SecurityControllerElementCollection DoNotRefreshSession
        {
            get { return (SecurityControllerElementCollection)this["DoNotRefreshSession"]; }
        }

        [ConfigurationProperty("AllowRedirection", IsRequired = false)]
        public SecurityControllerElementCollection AllowRedirection
        {
            get { return (SecurityControllerElementCollection)this["AllowRedirection"]; }
        }

        [ConfigurationProperty("AllowBasicAuth", IsRequired = false)]
        public SecurityControllerElementCollection AllowBasicAuth
        {
            get { return (SecurityControllerElementCollection)this["AllowBasicAuth"]; }
        }

        [ConfigurationProperty("BlockFraming", IsRequired = false)]
        public SecurityControllerElementCollection BlockFraming
        {
            get { return (SecurityControllerElementCollection)this["BlockFraming"]; }
        }
    }

    public class SecurityControllerElementCollection : ConfigurationElementCollection<string, SecurityControllerElement>
    {
        /// <summary>
        /// Entries are keyed by Url; RedirectPath is read only from the AuthorizeRedirectPage list,
        /// where SetAuthorizeRedirectPage copies it.
        /// </summary>
        protected override string GetElementKey(SecurityControllerElement element)
        {
            return element.Url;
        }
    }

    public class SecurityControllerElement : ConfigurationElement
    {
        [ConfigurationProperty("Url", IsRequired = true)]
        public string Url
        {
            get { return (string)this["Url"]; }
            set { this["Url"] = value; }
        }

        [ConfigurationProperty("RedirectPath", IsRequired = false)]
        public string RedirectPath
        {
            get { return (string)this["RedirectPath"]; }
            set { this["RedirectPath"] = value; }
        }
    }

    /// <summary>
    /// Holds the security section as plain string arrays and one dictionary. The three Add methods
    /// replace an array with a merged copy instead of changing the array that callers already hold.
    /// </summary>
    public class SecurityControllerConfiguration
    {
        private string[] authorize;
        private string[] authorizeExclusions;
        /// <summary>
        /// Created here so SetAuthorizeRedirectPage has a dictionary to fill; the null-section
        /// branch re-creates it empty.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> authorizeRedirectPage = new System.Collections.Generic.Dictionary<string, string>();
        private string[] authorizeAllowPass;
        private string[] authorizeAllowNoRole;
        private string[] disableCsrfValidation;
        private string[] doNotRefreshSession;
        private string[] allowBasicAuth;
        private string[] blockFraming;

        /// <summary>
        /// With a null section every list becomes an empty array, so the getters never return null
        /// and the Union calls in the Add methods always have a non-null source.
        /// </summary>
        public SecurityControllerConfiguration(SecurityControllerSection section)
        {
            if (section != null)
            {
                authorize = GetArrayFromCollection(section.Authorize);
                authorizeExclusions = GetArrayFromCollection(section.AuthorizeExclusions);
                authorizeAllowPass = GetArrayFromCollection(section.AuthorizeAllowPass);
                authorizeAllowNoRole = GetArrayFromCollection(section.AuthorizeAllowNoRole);
                disableCsrfValidation = GetArrayFromCollection(section.DisableCSRFValidation);
                doNotRefreshSession = GetArrayFromCollection(section.DoNotRefreshSession);
                // Each step writes a different field, so the position of this call among the array
                // copies does not change the result.
                SetAuthorizeRedirectPage(section.AuthorizeRedirectPage);
                allowBasicAuth = GetArrayFromCollection(section.AllowBasicAuth);
                blockFraming = GetArrayFromCollection(section.BlockFraming);
            }
            else
            {
                authorize = new string[] { };
                authorizeExclusions = new string[] { };
                authorizeAllowPass = new string[] { };
                authorizeAllowNoRole = new string[] { };
                disableCsrfValidation = new string[] { };
                doNotRefreshSession = new string[] { };
                authorizeRedirectPage = new System.Collections.Generic.Dictionary<string, string>();
                allowBasicAuth = new string[] { };
                blockFraming = new string[] { };
            }
        }

        /// <summary>
        /// Copies each element's Url by index into a new array sized from Count and drops
        /// RedirectPath; an empty collection yields an empty array.
        /// </summary>
        private static string[] GetArrayFromCollection(SecurityControllerElementCollection collection)
        {
            var rtn = new string[collection.Count];
            for (int i = 0; i < rtn.Length; i++)
            {
                rtn[i] = collection[i].Url;
            }
            return rtn;
        }

        private void SetAuthorizeRedirectPage(SecurityControllerElementCollection collection)
        {
            // Assigns through the indexer instead of Add, so a Url seen twice keeps its last
            // RedirectPath instead of throwing.
            foreach (SecurityControllerElement e in collection)
            {
                authorizeRedirectPage[e.Url] = e.RedirectPath;
            }
        }

        /// <summary>
        /// Returns the live array, not a copy; a reference taken before an Add call keeps the old
        /// contents once the field is replaced.
        /// </summary>
        public string[] Authorize
        {
            get { return authorize; }
        }

        /// <summary>
        /// Enumerable.Union keeps existing entries first, appends new ones in order and drops
        /// duplicates, e.g. {"/a","/b"} merged with {"/b","/c"} becomes {"/a","/b","/c"}. The
        /// comparison is case-sensitive, so "/A" and "/a" both stay, and a null items array throws
        /// ArgumentNullException.
        /// </summary>
        internal void AddAuthorizeItems(string[] items)
        {
            authorize = authorize.Union(items).ToArray();
        }

        /// <summary>
        /// Same Union merge as AddAuthorizeItems, applied to the allow-pass list.
        /// </summary>
        internal void AddAuthorizeAllowPathItem(string[] items)
        {
            authorizeAllowPass = authorizeAllowPass.Union(items).ToArray();
        }

        /// <summary>
        /// Same Union merge as AddAuthorizeItems, applied to the CSRF exemption list.
        /// </summary>
        internal void AddDisableCSRFValidationItem(string[] items)
        {
            disableCsrfValidation = disableCsrfValidation.Union(items).ToArray();
        }

        public string[] AuthorizeExclusions
        {
            get { return authorizeExclusions; }
        }

        /// <summary>
        /// Returns the live dictionary, so changes made through it are seen by every holder of this
        /// configuration.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> AuthorizeRedirectPage
        {
            get { return authorizeRedirectPage; }
        }

        public string[] AuthorizeAllowPass
        {
            get { return authorizeAllowPass; }
        }

        public string[] AuthorizeAllowNoRole
        {
            get { return authorizeAllowNoRole; }
        }

        public string[] DisableCsrfValidation
        {
            get { return disableCsrfValidation; }
        }

        public string[] DoNotRefreshSession
        {
            get { return doNotRefreshSession; }
        }

        public string[] AllowBasicAuth
        {
            get { return allowBasicAuth; }
        }

        public string[] BlockFraming
        {
            get { return blockFraming; }
        }
    }
}
