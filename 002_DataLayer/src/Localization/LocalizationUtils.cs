using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace DataLayer.Localization
{
    public static class LocalizationUtils
    {
		public static List<CultureRecord> GetApplicationLanguages(IConnection connection)
		{
		    var enableEnGBAsLanguage =
		        GlobalConstants.getGlobalConstantByName("EnableUKEnglishLocalization", connection);
            // If this constant is disabled, the en-GB language pack is treated as en-US.

            using (Query query = new Query() { Connection = connection })
            {
                query.AddTable("bradalin_def_Languages");
                query.AddFields("Culture", "DisplayName", "LanguagePack", "Disabled", "SelfServiceOnly"); 

                return query.Select(r => new CultureRecord()
                    {
                        CultureId = r.tf["Culture"].GetString(),
                        DisplayName = r.tf["DisplayName"].GetString(),
                        LanguagePack = r.tf["LanguagePack"].GetString() == "en-GB"
                            && enableEnGBAsLanguage != null
                            && enableEnGBAsLanguage.Value.Equals("False", StringComparison.OrdinalIgnoreCase) 
                                ? "en-US" 
                                : r.tf["LanguagePack"].GetString(),
                        SelfServiceOnly = r.tf["SelfServiceOnly"].FetchBool() ?? false,
                        Enabled = !(r.tf["Disabled"].FetchBool() ?? false)
                    }).ToList();
            }
		}

        /// <summary>
        /// Gets supported cultures depending on the specified enabledOnly value.
        /// </summary>
        /// <param name="enabledOnly">If true, returns only enabled cultures.</param>
        /// <param name="sessionContext">The current session context.</param>
        /// <returns>The supported cultures.</returns>
        public static IEnumerable<CultureRecord> GetSupportedCultures(bool enabledOnly, ISessionContext sessionContext)
        {
            return LocalizationCultureRetriever.GetSupportedCultures(enabledOnly, sessionContext);
        }

        /// <summary>
        /// Returns a default of only enabled cultures.
        /// </summary>
        /// <param name="sessionContext">The current session context.</param>
        /// <returns>The enabled supported cultures.</returns>
        public static IEnumerable<CultureRecord> GetSupportedCultures(ISessionContext sessionContext)
        {            
            return LocalizationCultureRetriever.GetSupportedCultures(true, sessionContext);
        }

        /// <summary>
		/// This method currently excludes the DefaultLanguagePack from the returned list.
		/// </summary>
		public static List<string> GetSupportedLanguagePacks(ISessionContext context, IConnection connection)
		{
			return GetAllLanguagePacks(true, context).Where(languagePack => languagePack != context.DefaultLanguagePack()).ToList();
		}

        /// <summary>
		/// This method excludes the DefaultLanguagePack and returns enabled or all language packs based on the enabledOnly parameter.
		/// </summary>
		public static List<string> GetSupportedLanguagePacks(bool enabledOnly, ISessionContext context, IConnection connection)
		{
			return GetAllLanguagePacks(enabledOnly, context).Where(languagePack => languagePack != context.DefaultLanguagePack()).ToList();
		}

        /// <summary>
        /// Gets a dictionary of culture/language pack for query results.
        /// </summary>
        /// <param name="context">The session context.</param>
        /// <param name="connection">The database connection.</param>
        /// <returns>A dictionary of culture/language pack used for query results, excluding the native language and session default language packs.</returns>
        public static Dictionary<string, string> GetSupportedLanguagePacksForQuery(ISessionContext context, IConnection connection)
        {
            var dictLanguagePacks = new Dictionary<string, string>();
            var uniqueLanguagePacks = new HashSet<string>();

            var supportedCultures = GetSupportedCultures(enabledOnly: true, context);

            foreach (var item in supportedCultures)
            {
                var culture = item.CultureId;
                var languagePack = item.LanguagePack;

                if (culture != context.NativeLanguageId() &&                // Exclude native culture with native language pack
                    languagePack != context.DefaultLanguagePack() &&        // Exclude session default language pack
                    uniqueLanguagePacks.Contains(languagePack) == false)    // Exclude duplicates just in case data is not normalized
                {
                    dictLanguagePacks.Add(culture, languagePack);
                    uniqueLanguagePacks.Add(languagePack);
                }
            }

            return dictLanguagePacks;
        }

        /// <summary>
        /// Gets all language packs for the specified enabledOnly value.
        /// </summary>
        /// <param name="enabledOnly">If true, return only enabled language packs.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>A list of language pack names.</returns>
        public static IEnumerable<string> GetAllLanguagePacks(bool enabledOnly, ISessionContext sessionContext)
        {
            return GetSupportedCultures(enabledOnly, sessionContext)
                .Select(c => c.LanguagePack)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a default value of only enabled language packs.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>A list of enabled language packs.</returns>
        public static IEnumerable<string> GetAllLanguagePacks(ISessionContext sessionContext)
        {
            return GetAllLanguagePacks(true, sessionContext);
        }

        public static string GetLocalizedColumnName(string columnName, string languagePack)
		{
			return columnName + "_" + languagePack.Replace('-', '_');
		}

		public static IEnumerable<string> GetLocalizedColumnNames(string columnName, IEnumerable<string> languagePacks)
		{
            if (languagePacks == null) { throw new ArgumentNullException(nameof(languagePacks)); }
            return languagePacks.Select(lp => GetLocalizedColumnName(columnName, lp));
		}

		public static string GetLocalizedColumnPrefix(string columnName)
		{
			return string.Format("{0}{1}", columnName, "_");
		}

		public static int GetLanguagePackCount(string languagePackId, IConnection conn)
		{
			using (var query = new Query() { Connection = conn })
			{
				query.AddTable("bradalin_def_Languages");
				query.AddField("Count", r => SQLFunctions.Count(r));
				query.AddWhere(r => r.tf["LanguagePack"] == languagePackId);

                return query.First(r => (int)((IConvertible)r.tf[0].GetValue()).ToInt64(null));
			}
		}

        /// <summary>
        /// Gets the localized prompt message for the specified key or message.
        /// </summary>
        /// <param name="promptMessage">The prompt text.</param>
        /// <param name="fieldName">The field or element or object name with which the prompt message is associated.</param>
        /// <param name="culture">The culture or locale of the user.</param>
        /// <param name="connection">The database connection.</param>
        /// <returns>Returns the localized prompt message. If no localized message is found then the original message is returned.</returns>
        public static string GetLocalizedPromptMessage(object promptMessage, string fieldName, string culture, IConnection connection, string functionName = "Prompt")
        {
            if (DataLayer.Expressions.Constants.FunctionNames.IsPromptFunctionName(functionName) is false)
            {
                throw new ArgumentException($"{functionName} is not a recognized Prompt function name.");
            }

            var pmt = $"$({functionName}(\"";
            var eng = $"{pmt}{promptMessage?.ToString()}\"%";

            using (var query = new Query() { Connection = connection })
            {
                query.AddTable("Bradalin_def_translations");
                query.AddFields("Translation", "InEnglish", "PropertyName");
                query.AddWhere(r => r.tf["ObjectType"] == "Bradalin_def_quick_actions" &&
                                   r.tf["Culture"] == culture &&
                                   SQLFunctions.Like(r.tf["InEnglish"], eng));

                var translation = query.Select(r => new { r, tran = r.tf["Translation"].FetchString() })
                    .Where(a =>!string.IsNullOrEmpty(a.tran) && a.tran.StartsWith(pmt))
                    .Where(a => a.r.tf["PropertyName"].FetchString().Contains(fieldName))
                    .Select(a => a.tran.Substring(pmt.Length))
                    .Select(trans => new {trans, idx = trans.IndexOf('"')})
                    .Where(a => a.idx != -1)
                    .Select(a => a.trans.Substring(0, a.idx))
                    .FirstOrDefault();

                return translation ?? promptMessage as string;
            }
        }

        /// <summary>
        /// Returns the language pack for the specified culture using the CultureLanguagePackMapping cache
        /// </summary>
        public static string GetLanguagePackByCulture(string culture)
        {
            return LocalizationCultureRetriever.GetLanguagePackByCulture(culture, null);
        }

        /// <summary>
        /// Returns the language pack for the specified culture using the CultureLanguagePackMapping cache.
        /// </summary>
        /// <param name="culture">The culture/locale.</param>
        /// <param name="sessionContext">The session context.</param>
        public static string GetLanguagePackByCulture(this string culture, ISessionContext sessionContext)
        {
            return LocalizationCultureRetriever.GetLanguagePackByCulture(culture, sessionContext);
        }

	}
}
