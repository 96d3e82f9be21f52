/*
 * Picks a language from a list of available languages for a list of requested ones, and falls back
 * to a default. The constructor normalizes the list once. GetNearestLanguageId then tries exact
 * matches over all requests before it compares the part before the first hyphen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Localization;

namespace HEAT.Cache.Configuration
{
	public class LanguageList
	{
		private readonly string _defaultLanguage;

		public LanguageList(IEnumerable<string> availableLanguages, string defaultLanguage)
		{
			_defaultLanguage = defaultLanguage;
			// Blank entries are dropped and the rest trimmed. Case-insensitive duplicates collapse
			// to their first spelling, so " en-US", "EN-us" becomes just "en-US".
			AvailableLanguages = (availableLanguages ?? Enumerable.Empty<string>())
				.Where(l => !string.IsNullOrWhiteSpace(l))
				.Select(l => l.Trim())
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
			// The default goes first when it is absent, so the list always contains it.
			if (!AvailableLanguages.Contains(defaultLanguage, StringComparer.OrdinalIgnoreCase))
			{
				AvailableLanguages.Insert(0, defaultLanguage);
			}
		}

		public List<string> AvailableLanguages { get; }

		public string GetNearestLanguageId(IEnumerable<string> languageIds)
		{
			var candidates = (languageIds ?? Enumerable.Empty<string>())
				.Where(l => !string.IsNullOrWhiteSpace(l))
				.Select(l => l.Split(';')[0].Trim())
				.ToList();

			foreach (var candidate in candidates)
			{
				var exact = AvailableLanguages.FirstOrDefault(l => string.Equals(l, candidate, StringComparison.OrdinalIgnoreCase));
				if (exact != null)
				{
					return exact;
				}
			}

			// This pass runs only when no candidate matched exactly, so with "de-DE" available,
			// ["de-AT"] returns "de-DE" through the shared "de".
			foreach (var candidate in candidates)
			{
				var neutral = candidate.Split('-')[0];
				var match = AvailableLanguages.FirstOrDefault(l => string.Equals(l.Split('-')[0], neutral, StringComparison.OrdinalIgnoreCase));
				if (match != null)
				{
					return match;
				}
			}

			return _defaultLanguage;
		}

		public string GetLanguagePackByCulture(string cultureId, ISessionContext sessionContext)
		{
			// the pack of the nearest available language (LocalizationUtils' lookup comes back here through the start's handler)
			return GetNearestLanguageId(new[] { cultureId });
		}
	}
}
