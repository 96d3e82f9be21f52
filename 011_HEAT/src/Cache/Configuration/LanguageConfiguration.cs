/*
 * Builds language settings from appSettings once, at construction. These are the default language,
 * the default language pack, the available languages and a display entry for each of them. Lookups
 * by culture are delegated to the LanguageList built here.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using DataLayer;
using HEAT.WebUI;

namespace HEAT.Cache.Configuration
{
	public class LanguageConfiguration
	{
		private const string FallbackLanguage = "en-US";

		public LanguageConfiguration()
		{
			var settings = ConfigurationManager.AppSettings;
			// A blank or missing DefaultLanguage falls back to en-US, and a blank
			// DefaultLanguagePack falls back to the default language.
			DefaultLanguage = string.IsNullOrWhiteSpace(settings["DefaultLanguage"]) ? FallbackLanguage : settings["DefaultLanguage"];
			DefaultLanguagePack = string.IsNullOrWhiteSpace(settings["DefaultLanguagePack"]) ? DefaultLanguage : settings["DefaultLanguagePack"];
			// AvailableLanguages is split on semicolons or commas, e.g. "en-US;de-DE" gives two
			// entries. Entries are not trimmed.
			var available = (settings["AvailableLanguages"] ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
			Languages = new LanguageList(available, DefaultLanguage);
			LanguagePacks = Languages.AvailableLanguages.Select(l => new LanguagePackInfo { Id = l, DisplayName = GetDisplayName(l) }).ToList();
		}

		public string DefaultLanguage { get; }

		public string DefaultLanguagePack { get; }

		public LanguageList Languages { get; }

		public List<LanguagePackInfo> LanguagePacks { get; }

		// Variables the layout templates may reference.
		public BaseEnvironment Environment { get; } = new BaseEnvironment();

		// UI strings translated into the language packs (key = text of the default language).
		public TranslationTable DefaultTranslationTable { get; } = new TranslationTable();

		public string GetLanguagePackByCulture(string culture, ISessionContext sessionContext = null)
		{
			return Languages.GetLanguagePackByCulture(culture, sessionContext);
		}

		private static string GetDisplayName(string cultureId)
		{
			try
			{
				// An unknown culture name shows its id instead of failing construction.
				return CultureInfo.GetCultureInfo(cultureId).DisplayName;
			}
			catch (CultureNotFoundException)
			{
				return cultureId;
			}
		}
	}
}
