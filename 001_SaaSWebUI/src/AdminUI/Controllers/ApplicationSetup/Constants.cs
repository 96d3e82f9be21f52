/*
 * Holds the option names that store the default time zone, locale and currency-name display flag.
 */
namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    public static class Constants
    {
        public const string DEFAULT_TIMEZONE = "DefaultTimeZone";
        public const string DEFAULT_LOCALE = "DefaultLocale";
        public const string DEFAULT_DISPLAYCURRENCYNAME = "DefaultDisplayCurrencyName";
    }
}
