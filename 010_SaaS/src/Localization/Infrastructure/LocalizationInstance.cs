/*
 * Holds one process-wide LanguageConfiguration, created on the first get if none was assigned;
 * assigning null makes the next get create a fresh default one.
 */
using HEAT.Cache.Configuration;

namespace SaaS.Localization.Infrastructure
{
    public static class LocalizationInstance
    {
        private static LanguageConfiguration _languageConfiguration;

        public static LanguageConfiguration LanguageConfiguration
        {
            get { return _languageConfiguration ?? (_languageConfiguration = new LanguageConfiguration()); }
            set { _languageConfiguration = value; }
        }
    }
}
