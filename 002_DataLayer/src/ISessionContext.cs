/*
 * Contract for reading the current session, entirely through methods: login, application, role,
 * staging and session identifiers, expiry and timezone, language and language-pack settings, SSO
 * details, server URLs, host, and the ASP.NET Core HttpContext.
 */
using System;

namespace DataLayer
{
	public interface ISessionContext
	{
		string LoginID();

		string ApplicationID();

		string CurrentRole();

		string StagingAreaID();

		string SessionId();

		string SessionKey();

		string SessionExpire();

		int SessionTZOffset();

		string LanguageId();

		string NativeLanguageId();

		string DefaultLanguagePack();

		string LanguagePack();

		bool IsDefaultLanguagePack();

		string ServerURL();

		string SurveyURL();

		SessionPerks SessionPerks();

		string SsoLoginId();

		string AuthProviderName();

		string SsoSessionIndex();

		TimeZoneInfo Timezone();

		string TimezoneName();

		string Host();

		Microsoft.AspNetCore.Http.HttpContext GetHttpContext();
	}
}
