/*
 * Serializable culture entry with display name and language pack, plus enabled and
 * self-service-only flags.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantCulture
	{
		public string CultureId { get; set; }

		public string DisplayName { get; set; }

		public string LanguagePack { get; set; }

		public bool Enabled { get; set; }

		public bool SelfServiceOnly { get; set; }
	}
}
