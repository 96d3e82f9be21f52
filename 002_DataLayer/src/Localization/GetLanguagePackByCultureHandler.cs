/*
 * Delegate that returns a language pack string for a culture name within a session.
 */
namespace DataLayer.Localization;

public delegate string GetLanguagePackByCultureHandler(string culture, ISessionContext sessionContext);
