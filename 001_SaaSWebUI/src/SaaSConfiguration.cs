/*
 * Reads and edits the appSettings of the application's root web.config through one opened
 * Configuration object. Setters and SetBuildVersion change only the in-memory section. Save must
 * be called to write those changes to disk, and Reset reopens the file, dropping unsaved edits.
 * One static lock serialises writes across all instances, and two custom sections are loaded
 * lazily on first access.
 */
using System;
using System.Configuration;
using System.Web.Configuration;
using SaaS.WebUI.ConfigSections;

namespace SaaS.WebUI
{
    public class SaaSConfiguration
    {
        /// <summary>
        /// The lock is static, so every instance shares it; the appSettings getters do not take it.
        /// </summary>
        private static readonly object _lock = new object();

        private Configuration config;
        private AppSettingsSection settings;

        private SecurityControllerConfiguration securityControllerConfiguration;
        private BusinessObjectCacheKeySection businessObjectCacheKeyConfiguration;

        public SaaSConfiguration()
        {
            config = WebConfigurationManager.OpenWebConfiguration("~");
            settings = (AppSettingsSection)config.GetSection("appSettings");
        }

        #region Properties

        public bool TemplateCache
        {
            // The TplCache key must exist, because the indexer result is dereferenced directly.
            // The fallback covers only a null Value, and any text other than true or false makes
            // bool.Parse throw. ScriptMinifier and ScriptHandler follow the same rule.
            get { return bool.Parse(settings.Settings["TplCache"].Value ?? "false"); }
            set
            {
                lock (_lock)
                {
                    settings.Settings["TplCache"].Value = value.ToString();
                }
            }
        }

        public bool ScriptMinifier
        {
            get { return bool.Parse(settings.Settings["ScriptMinifier"].Value ?? "false"); }
            set
            {
                lock (_lock)
                {
                    settings.Settings["ScriptMinifier"].Value = value.ToString();
                }
            }
        }

        public bool ScriptHandler
        {
            get { return bool.Parse(settings.Settings["ScriptHandler"].Value ?? "false"); }
            set
            {
                lock (_lock)
                {
                    settings.Settings["ScriptHandler"].Value = value.ToString();
                }
            }
        }

        /// <summary>
        /// A missing PageTemplates key throws on the Value access, as do BuildVersion and
        /// BuildDate.
        /// </summary>
        public string PageTemplates
        {
            get { return settings.Settings["PageTemplates"].Value; }
        }

        public string BuildVersion
        {
            get { return settings.Settings["BuildVersion"].Value; }
        }

        public string BuildDate
        {
            get { return settings.Settings["BuildDate"].Value; }
        }

        public SecurityControllerConfiguration SecurityControllerConfiguration
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the wrapper exists,
                // and the inner test stops two threads that both saw null from each creating a
                // wrapper.
                if (securityControllerConfiguration == null)
                {
                    lock (_lock)
                    {
                        if (securityControllerConfiguration == null)
                        {
                            securityControllerConfiguration = new SecurityControllerConfiguration((SecurityControllerSection)config.GetSection("SecurityController"));
                        }
                    }

                }

                return securityControllerConfiguration;
            }
        }
        public BusinessObjectCacheKeySection BusinessObjectCacheKeyConfiguration
        {
            get
            {
                if (businessObjectCacheKeyConfiguration == null)
                {
                    lock (_lock)
                    {
                        if (businessObjectCacheKeyConfiguration == null)
                        {
                            // Returns the section exactly as declared, with no wrapper. If
                            // NotifyCacheOnSave is absent, the field stays null and the section is
                            // read again on every access.
                            businessObjectCacheKeyConfiguration = (BusinessObjectCacheKeySection)config.GetSection("NotifyCacheOnSave");
                        }
                    }

                }

                return businessObjectCacheKeyConfiguration;
            }
        }


        public bool CheckSessionExpire
        {
            get
            {
                bool bCheckSessionExpire;
                var bKeyCheckSessionExpire = settings.Settings["CheckSessionExpire"];
                // Unlike the bool properties above, a missing key or an unparsable value yields
                // false instead of an exception.
                if (bKeyCheckSessionExpire != null)
                    if (bool.TryParse(Convert.ToString(bKeyCheckSessionExpire.Value), out bCheckSessionExpire))
                    {
                        return bCheckSessionExpire;
                    }
                return false;
            }
        }

        #endregion

        public void SetBuildVersion(string Version, DateTime Date)
        {
            lock (_lock)
            {
                settings.Settings["BuildVersion"].Value = Version;
                // BuildDate is stored month first with a four-digit year. ResourceVersion packs
                // day, month, year, hour, minute and second into 14 digits with no separators, and
                // its key must also exist.
                settings.Settings["BuildDate"].Value = Date.ToString("MM/dd/yyyy");
                settings.Settings["ResourceVersion"].Value = Date.ToString("ddMMyyyyHHmmss");
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                // Modified mode writes only the properties changed since opening, so edits made
                // through the setters reach disk only here.
                config.Save(ConfigurationSaveMode.Modified);
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                // The lazily built SecurityController and NotifyCacheOnSave objects are not
                // cleared here, so they still come from the configuration opened earlier.
                config = WebConfigurationManager.OpenWebConfiguration("~");
                settings = (AppSettingsSection)config.GetSection("appSettings");
            }
        }
    }
}
