/*
 * A plain holder that pairs a language pack's Id with the name shown for it.
 */
namespace HEAT.Cache.Configuration
{
	public class LanguagePackInfo
	{
		public string Id { get; set; }

		public string DisplayName { get; set; }
	}
}
