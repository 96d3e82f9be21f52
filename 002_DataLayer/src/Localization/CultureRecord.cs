/*
 * Serializable culture entry: ID, display name, language pack, and enabled and self-service-only
 * flags.
 */
using System;

namespace DataLayer.Localization
{
	[Serializable]
	public class CultureRecord
	{
		public string CultureId { get; set; }

		public string DisplayName { get; set; }

		public string LanguagePack { get; set; }

		public bool SelfServiceOnly { get; set; }

		public bool Enabled { get; set; }
	}
}
