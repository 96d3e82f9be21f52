using System.Collections.Generic;
using DataLayer;

namespace DataLayer.Localization
{
    /// <summary>
    /// Use the LocalizationCultureRetriever static class to wire delegate handlers in other assemblies to retrieve the list
    /// of supported cultures and associated language packs.
    /// </summary>
    public static class LocalizationCultureRetriever
    {
        /// <summary>
        /// Retrieves the list of enabled languages and/or culture.
        /// </summary>
        private static GetSupportedLanguagePacksHandler LanguagePacksRetriever;

        /// <summary>
        /// Retrieves the associated language pack for a given culture/locale.
        /// </summary>
        private static GetLanguagePackByCultureHandler LanguagePackRetriever;

        /// <summary>
        /// Registers the supported language pack delegate handler to retrieve enabled languages and cultures.
        /// </summary>
        /// <param name="languagePacksRetriever">The retriever.</param>
        public static void SetSupportedLanguagePacksHandler(GetSupportedLanguagePacksHandler languagePacksRetriever)
        {
            LanguagePacksRetriever = languagePacksRetriever;
        }

        /// <summary>
        /// Registers the language pack by culture delegate handler to retrieve the associated language pack for a culture.
        /// </summary>
        /// <param name="languagePackRetriever">The retriever.</param>
        public static void SetLanguagePackByCultureHandler(GetLanguagePackByCultureHandler languagePackRetriever)
        {
            LanguagePackRetriever = languagePackRetriever;
        }

        /// <summary>
        /// Gets the supported cultures.
        /// </summary>
        /// <param name="enabledOnly">if set to <c>true</c> [enabled only].</param>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>List&lt;CultureRecord&gt;.</returns>
        internal static IEnumerable<CultureRecord> GetSupportedCultures(bool enabledOnly, ISessionContext sessionContext)
        {
            if (LanguagePacksRetriever == null)
            {
                return new List<CultureRecord>() { new CultureRecord() { CultureId = "en-US", LanguagePack = "en-US", DisplayName = "English", SelfServiceOnly = false, Enabled = true } };
            }
            return LanguagePacksRetriever(enabledOnly, sessionContext);
        }

        /// <summary>
        /// Gets only enabled supported cultures.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>List&lt;CultureRecord&gt;.</returns>
        internal static IEnumerable<CultureRecord> GetSupportedCultures(ISessionContext sessionContext)
        {
            return GetSupportedCultures(true, sessionContext);
        }

        /// <summary>
        /// Gets the language pack based on the specified culture.
        /// </summary>
        /// <param name="culture">The culture/locale to check.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>System.String.</returns>
        internal static string GetLanguagePackByCulture(string culture, ISessionContext sessionContext)
        {
            return LanguagePackRetriever(culture, sessionContext);
        }
    }
}
