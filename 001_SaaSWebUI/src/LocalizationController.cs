/*
 * Manages the tenant's UI languages and the translation strings stored for each language pack.
 * Culture lists come from the tenant cache, or on a miss from the database or the central
 * configuration service, and are then filtered by the enabled flag, the self-service flag and the
 * right-to-left policy. A chosen culture is written to a cookie, to the HTTP context items and to
 * the current thread. Adding a culture runs as numbered calls, each seeding one kind of metadata
 * into the translation table inside its own transaction; deleting a culture drops localized
 * columns and translation rows. Translations are also listed, saved, and moved to and from
 * spreadsheets whose hidden first row holds the language code and whose second row holds the
 * headers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using SpreadsheetGear;
using ServiceManager.Service.Common;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.ObjectMatching.Controllers;
using DataLayer;
using DataLayer.DbMaintenance;
using DataLayer.Security;
using HEAT.ObjectMatching.Models;
using DataLayer.Localization;
using MetaDataDefinition.Revisions.R1;
using SaaS;
using SaaS.WebUI.QuickActions;
using ServiceManager.Logging;
using HEAT.ObjectMatching.Localization;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Search;
using SaaS.WebUI.Action;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.RestAPI.Model;
using static SaaS.WebUI.Services.AdminAPI;
using SaaS.WebUI.localization.src;
using Context=SaaS.WebUI.Context;

namespace SaaS.WebUI
{
	public static partial class LocalizationController
	{
        /// <summary>
        /// Shared logger used by the error paths of the static methods below.
        /// </summary>
        private static LogAccess _logAccess = new LogAccess();

		/// <summary>
		/// Zero-based spreadsheet column positions shared by export, import and header validation.
		/// Several places write column 6 by a literal index, which is Translation, so changing this
		/// order means changing those literals too. Files exported before such a change would no
		/// longer line up with the import.
		/// </summary>
		private enum Columns
		{
            ObjectType = 0,
            ObjectName = 1,
            PropertyName = 2,
            NativeLanguage = 3,
            Area = 4,
            FromLanguage = 5,
            Translation = 6,
            TranslationStatus = 7
		}

		/// <summary>
		/// Object type that marks pick-list rows. On save and import these rows skip the
		/// translation table and go through UpdateTranslationForPickList instead.
		/// </summary>
		const string PICKLIST_ITEMS_OBJECT_TYPE = "frs_picklist_items";
		/// <summary>
		/// Maps an area key to a name pattern. The fields, topleveltabs, toplinks and bottomlinks
		/// entries have a {0} slot for a name; the other entries cover everything under their
		/// prefix.
		/// </summary>
		private static readonly Dictionary<string, string> patterns = new Dictionary<string, string>()
		{
			{"fields", "Fields/{0}%"},
			{"grids", "Columns/%"},
			{"forms", "Controls/%"},
			{"layouts", "Views/%"},
			{"topleveltabs", "Workspaces/{0}%"},
			{"toplinks", "TopLinks/{0}%"},
			{"bottomlinks", "BottomLinks/{0}%"},
			{"buttons", "Button/%"},
			{"filters", "Filter/%"},
			{"filterelements","FilterElements/%"}			
		};
		/// <summary>
		/// Uses the same area keys and prefixes as patterns but has no {0} slot, so each entry
		/// covers the whole area whatever the name.
		/// </summary>
		private static readonly Dictionary<string, string> filters = new Dictionary<string, string>()
		{
			{"fields", "Fields/%"},
			{"grids", "Columns/%"},
			{"forms", "Controls/%"},
			{"layouts", "Views/%"},
			{"topleveltabs", "Workspaces/%"},
			{"toplinks", "TopLinks/%"},
			{"bottomlinks", "BottomLinks/%"},
			{"buttons", "Button/%"},
			{"filters", "Filter/%"},
			{"filterelements","FilterElements/%"}
        };
		/// <summary>
		/// Maps an area key to the metadata type whose cached item is reset after translations in
		/// that area change (SaveLocalizationStrings, ImportFromExcel). ImportFromExcel also uses
		/// it as a whitelist, so rows whose Area Type cell is not a key here are skipped. Both
		/// toplinks and bottomlinks map to BrandingOptions.
		/// </summary>
		private static readonly Dictionary<string, Type> areas = new Dictionary<string, Type>
			{
				  {"properties", typeof (TableMetaData)},
				  {"topleveltabs", typeof (RoleWindowOptions)},
				  {"toplinks", typeof (BrandingOptions)},
				  {"bottomlinks", typeof (BrandingOptions)},
				  {"fields", typeof (TableMetaData)},
				  {"grids", typeof (GridMetaData)},
				  {"gridproperties", typeof (GridMetaData)},
				  {"forms", typeof (FormMetaData)},
				  {"formproperties", typeof (FormMetaData)},
				  {"searches", typeof (SearchMetaData)},
				  {"quickactions", typeof (QuickActionMetaData)},
				  {"layouts", typeof(LayoutMetaData)}
			};
		/// <summary>
		/// Area keys for business objects. Compared with areas, this list adds filterelements and
		/// leaves out the role areas topleveltabs, toplinks and bottomlinks.
		/// </summary>
		private static readonly List<string> boareas = new List<string>
			{
				  "properties",
				  "fields",
				  "grids",
				  "gridproperties",
				  "forms",
				  "formproperties",
				  "searches",
				  "quickactions",
				  "layouts",
				  "filterelements"
			};
		/// <summary>
		/// Per-application objects, created on demand by GetOrAdd in the cache-reading methods
		/// below.
		/// </summary>
		private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Row budget per worksheet, counting the hidden language row and the header row. Each
        /// sheet therefore holds 65536 - 2 = 65534 data rows, and the exporters start a new sheet
        /// when the total row count exceeds sheetCounter * 65534.
        /// </summary>
        private static int maxRowCountinXls = 65536;
		/// <summary>
		/// Progress text returned by AddNewCulture. Entry i describes the work of step i + 1: after
		/// step 0 the caller gets entry 0, about quick actions, which step 1 performs. Entry 13
		/// follows the last step. The early exit for a language pack that needs no seeding returns
		/// entry 10 with 13 steps marked complete.
		/// </summary>
		public static string[] NextStepDescription = new string[] {"Preparing names of quick actions to be translated","Preparing table metadata to be translated",
		"Preparing form metadata to be translated","Preparing list metadata to be translated",
		"Preparing object layout metadata to be translated","Preparing role window options to be translated",
		"Preparing names of saved searches to be translated","Preparing Dashboards to be translated",
		"Preparing Dashboardparts to be translated","Preparing Top/bottom links to be translated","Preparing Role names to be translated",
		"Adjusting database schema for new language pack", "Preparing Object Matchings to be translated",
		"Something wrong"

		};
		/// <summary>
		/// Resolves client language by 'User-Languages' 
		/// </summary>
		/// <returns>Language Name</returns>
		public static string ResolveBrowserLanguage()
		{
			// UserLanguages is null when the request has no Accept-Language header, and then the
			// default language is used. Otherwise GetNearestLanguageId chooses among the listed
			// languages.
			var userLanguages = HttpContext.Current.Request.UserLanguages;
			return userLanguages != null
			                         	? Global.Localization.Languages.GetNearestLanguageId(userLanguages)
										: Global.Localization.DefaultLanguage;
		}

		public static List<string[]> GetLanguagesList(ISessionContext context)
		{
			// Only enabled cultures are used, already filtered for the right-to-left policy by
			// GetEnabledCultures.
			var cultures = GetEnabledCultures(context);
			// Each element is [culture id, display name translated through S._S, language pack]. A
			// culture with a null pack is reported with the default pack.
			return cultures.Select(c => new[] { c.CultureId, S._S(c.DisplayName), c.LanguagePack ?? Global.Localization.DefaultLanguagePack }).ToList();
		}

		/// <summary>
		/// Lists every login that created or modified a translation row. The query returns distinct
		/// (createdby, ModifiedBy) pairs, so one login can appear in several pairs and in either
		/// column. The Contains checks merge both columns into one list, ordered by first
		/// appearance.
		/// </summary>
		public static List<string> GetExportTranslationLoginID(ISessionContext context)
		{
            var distintUsers = new List<string>();

			using(var conn = new Connection(context))
			{
                var selectQuery = new Query {Connection = conn};
				selectQuery.AddTable("Frs_def_translations");
				selectQuery.Distinct = true;
                selectQuery.AddFields("createdby", "ModifiedBy");

				foreach(var record in selectQuery)
				{
                    string createdby = record.tf["createdby"].GetString();
                    string modifiedBy = record.tf["ModifiedBy"].GetString();

                    if (!distintUsers.Contains(createdby))
                        distintUsers.Add(createdby);

                    if (!distintUsers.Contains(modifiedBy))
                        distintUsers.Add(modifiedBy);
				}
			}

			return distintUsers;
		}

		public static FieldTranslation GetCachedTranslationsByField(string objectType, string objectName, string propertyName, bool includeEnglish, ISessionContext context)
		{
			// The key covers the application, object type, object name, property and the
			// includeEnglish flag. The with-English and without-English results are therefore
			// cached separately, which is why SetTranslationsByField deletes both keys.
			var key = new HeatCacheKey(HeatCacheItemType.MetaDataTranslation, context.ApplicationID(), objectType, objectName, propertyName, includeEnglish.ToString()).ToString();
			_tenantSyncObject.GetOrAdd(context.ApplicationID(), k => new object());

			// On a miss the translations are loaded by GetTranslationsByField and inserted with
			// the default cache configuration, so later calls with the same key are served from
			// the cache.
			var translation = HeatCacheController.Cache.GetValue<FieldTranslation>(key);
			if (translation == null)
			{
				translation = GetTranslationsByField(objectType, objectName, propertyName, includeEnglish, context);
				HeatCacheController.Cache.Insert(key, translation, new DefaultCacheConfiguration());
			}
			return translation;
		}
		/// <summary>
		/// Writes one row per culture in the translation, with the native-language value as the
		/// original text of every row. Both cached variants for the field are deleted before the
		/// write, so later readers reload from storage.
		/// </summary>
		public static void SetTranslationsByField(string objectType, string objectName, string propertyName, FieldTranslation translation, ISessionContext context)
		{
			// A null or empty translation returns here, before the cache or the database is
			// touched, so cached values stay as they are.
			if (translation == null || translation.Translations == null || translation.Translations.Count <= 0) return;
			var key = new HeatCacheKey(HeatCacheItemType.MetaDataTranslation, context.ApplicationID(), objectType, objectName, propertyName, true.ToString()).ToString();
			var key2 = new HeatCacheKey(HeatCacheItemType.MetaDataTranslation, context.ApplicationID(), objectType, objectName, propertyName, false.ToString()).ToString();
			HeatCacheController.Cache.Delete(new[] { key, key2 });

			using(var conn = new Connection(context))
			{
				// Expects an entry whose Culture equals the tenant's native language id. Its value
				// becomes the original text stored with every culture's row, the native one
				// included.
				var originalValue = translation.Translations.Find(e => e.Culture == context.NativeLanguageId()).Value.ToString();
				foreach(var item in translation.Translations)
					InsertOrUpdate(item.Culture, objectType, objectName, propertyName, originalValue, item.Value.ToString(), conn);
			}
		}
		/// <summary>
		/// A culture is valid only when the nearest supported language for it is the value itself,
		/// compared ordinally. A value that only resolves to a nearby language, or that differs in
		/// letter case, is rejected. Null or empty is rejected before the lookup.
		/// </summary>
		public static bool IsValidCulture(string value)
		{
			return !string.IsNullOrEmpty(value) && value == Global.Localization.Languages.GetNearestLanguageId(new[] { value });
		}
		/// <returns>Error message or empty string if success</returns>
		public static string CheckNChangeLanguage(string culture, HttpContext context)
		{
			// Overload for a plain HttpContext: wraps it and passes no session context.
			return CheckNChangeLanguage(culture, new HttpContextWrapper(context), null);
		}
		/// <returns>Error message or empty string if success</returns>
		public static string CheckNChangeLanguage(string culture, HttpContextBase context, ISessionContext sessionContext)
		{
			// The culture is HTML-encoded before it is validated, written to the cookie or put
			// into the error message. An ordinary id such as fr-FR passes through unchanged.
			culture = HttpUtility.HtmlEncode(culture);
			if (IsValidCulture(culture))
			{
				// When the requested culture is already the thread culture, nothing is written,
				// and the empty success string is still returned.
				if (culture != Thread.CurrentThread.CurrentCulture.Name)
				{
					var cultureCookieName = ContextConst.CultureCookie;
					// Cookies to be sent are collected in the request's Items under
					// _SEND_COOKIES_, and this cast expects that list to exist. A culture cookie
					// already in the list is updated in place; otherwise a new one is created and
					// added.
					var cookies = (List<System.Web.HttpCookie>)context.Items["_SEND_COOKIES_"];
					var cultureCookie = cookies.Find(c => c.Name == cultureCookieName);
					if (cultureCookie == null)
					{
						cultureCookie = Context.ContextConverter.Convert(CookieController.CreateCookie(cultureCookieName, culture));
						// The 50-year expiry keeps the choice across browser sessions.
						cultureCookie.Expires = DateTime.Now.AddYears(50);
						cookies.Add(cultureCookie);
					}
					else
					{
						cultureCookie.Value = culture;
					}
					// ChangeLanguage receives the cookie converted back to the data-layer cookie
					// type, so it can set the value and the cookie flags.
					ChangeLanguage(culture, true, Context.ContextConverter.Convert(cultureCookie));
				}
				return string.Empty;
			}
			return S._S("Regional setting {0} is not supported.", culture);
		}
		/// <summary>
		/// The default language is always enabled. Any other culture must be among the tenant's
		/// enabled cultures, and for callers that are not self-service it must also not be marked
		/// self-service only. Example: a SelfServiceOnly culture returns true only when
		/// isSelfService is true.
		/// </summary>
		public static bool IsCultureEnabled(string cultureId, string appId, bool isSelfService)
		{
			if (cultureId == Global.Localization.DefaultLanguage) return true;
			IEnumerable<CultureRecord> cultures = GetSupportedCultures(appId, true);
			if (!isSelfService)
				cultures = cultures.Where(l => !l.SelfServiceOnly);
			return cultures.Any(l => l.CultureId == cultureId);
		}

		/// <summary>
		/// Reads the tenant culture list from the cache under the key from MakeCulturesCacheKey. On
		/// a miss it asks the central configuration service for the list.
		/// </summary>
		private static List<CultureRecord> GetTenantCultures(string appId)
		{
			var key = MakeCulturesCacheKey(appId);
			_tenantSyncObject.GetOrAdd(appId, k => new object());

			var cultures = HeatCacheController.Cache.GetValue<List<CultureRecord>>(key);
			if (cultures == null)
			{
				// Each service entry is copied field by field into a CultureRecord.
				cultures = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().GetTenantCultures(appId)
					.Select(c => new CultureRecord { CultureId = c.CultureId, DisplayName = c.DisplayName, LanguagePack = c.LanguagePack, Enabled = c.Enabled, SelfServiceOnly = c.SelfServiceOnly })
					.ToList();
			}
			return cultures;
		}

		/// <summary>
		/// Connection-based variant. On a cache miss it reads the languages table through
		/// LocalizationUtils and inserts the result, so later lookups for the same application hit
		/// the cache until ResetCultureCacheKey deletes it.
		/// </summary>
		private static List<CultureRecord> GetTenantCultures(IConnection conn, string appId)
		{
			var key = MakeCulturesCacheKey(appId);
			_tenantSyncObject.GetOrAdd(appId, k => new object());

			var cultures = HeatCacheController.Cache.GetValue<List<CultureRecord>>(key);
			if (cultures == null)
			{
				cultures = LocalizationUtils.GetApplicationLanguages(conn);
				HeatCacheController.Cache.Insert(key, cultures, new DefaultCacheConfiguration());
			}
			return cultures;
		}


		/// <summary>
		/// Both GetTenantCultures overloads and ResetCultureCacheKey build their key here, so a
		/// reset clears whatever either reader cached.
		/// </summary>
		private static string MakeCulturesCacheKey(string appId)
		{
			return new HeatCacheKey(HeatCacheItemType.TenantCultures, appId, "Cultures_").ToString();
		}

		/// <summary>
		/// Called by AddCultureRecord after a culture row is inserted, so the next lookup reloads
		/// the list.
		/// </summary>
		public static void ResetCultureCacheKey(string appId)
		{
			var key = MakeCulturesCacheKey(appId);
			HeatCacheController.Cache.Delete(key);
		}

		/// <summary>
		/// Applies a culture to the cookie, the HTTP context items and the current thread, and
		/// falls back to the default language for null or empty input. Any failure, such as an
		/// unknown culture name rejected by the CultureInfo constructor, retries once with the
		/// default language. The retry is skipped when the failing language is already the default,
		/// which ends the recursion.
		/// </summary>
		public static void ChangeLanguage(string lang, bool isMultilingual, DataLayer.HttpCookie cultureCookie)
		{
			if (string.IsNullOrEmpty(lang))
			{
				ChangeLanguage(Global.Localization.DefaultLanguage, isMultilingual, cultureCookie);
				return;
			}

			// When the OverrideLocale app setting exists, the cookie is left unchanged, but the
			// context and thread cultures are still set.
			var overrideLocale = System.Configuration.ConfigurationManager.AppSettings["OverrideLocale"];
			try
			{
				if (overrideLocale == null && cultureCookie != null)
				{
					cultureCookie.Value = lang;
					CookieController.EnsureCookieFlags(cultureCookie);
				}

				SetContextCulture(lang, isMultilingual, null);
				SetThreadCulture(lang);
			}
			catch
			{
				// Compared ignoring case, so a default language written in another case does not
				// trigger a second, identical attempt.
				if (lang.ToLower() != Global.Localization.DefaultLanguage.ToLower())
					ChangeLanguage(Global.Localization.DefaultLanguage, isMultilingual, cultureCookie);
			}
		}

		/// <summary>
		/// Sets both the formatting culture and the UI culture, and does nothing when the name
		/// already matches. An invalid name makes the CultureInfo constructor throw, which
		/// ChangeLanguage catches.
		/// </summary>
		public static void SetThreadCulture(string culture)
		{
			if (culture == Thread.CurrentThread.CurrentCulture.Name)
				return;
			Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
			Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
		}

		/// <summary>
		/// Stores the language id, its language pack and a CultureInfo for the culture in the
		/// request Items under the session-language keys. The context must not be null. The pack
		/// lookup receives whatever session context the caller had.
		/// </summary>
		public static void SetContextCulture(string culture, ISessionContext sessionContext, HttpContext context)
		{
			var langId = culture;
			var packCulture = culture;
			var langPack = Global.Localization.GetLanguagePackByCulture(culture, sessionContext);
			context.Items[ContextConst.SessionLanguageId] = langId;
			context.Items[ContextConst.SessionLanguagePack] = langPack;
			context.Items[ContextConst.SessionLanguagePackCulture] = new CultureInfo(packCulture);
		}

		/// <summary>
		/// Reads the session context from the cookie when none is passed. If that lookup throws
		/// ValidateSessionException, the values are still stored, using the session context as it
		/// stood before the failed lookup.
		/// </summary>
		public static void SetContextCulture(string culture, bool switchLanguage, ISessionContext sessionContext)
		{
			var context = HttpContext.Current;

			try
			{
				if (sessionContext == null)
				{
					sessionContext = context.GetSessionContextFromCookie();
				}

				SetContextCulture(culture, sessionContext, context);
			}
			catch (ValidateSessionException)
			{
				SetContextCulture(culture, sessionContext, context);
			}
		}

		/// <summary>
		/// Checks the cached tenant list including disabled cultures, so a disabled culture still
		/// counts as supported. The default language always does.
		/// </summary>
		private static bool IsCultureSupported(string cultureId, IConnection connection, string appId)
		{
			if (cultureId == Global.Localization.DefaultLanguage) return true;
			return GetSupportedCultures(false, connection, appId).Any(c => c.CultureId == cultureId);
		}

		/// <summary>
		/// Same check, but it reads the languages table directly instead of the cache, so it sees
		/// rows written on this connection that the cache does not yet hold.
		/// </summary>
		private static bool IsCultureSupportedLive(string cultureId, IConnection connection)
		{
			if (cultureId == Global.Localization.DefaultLanguage) return true;
			var cultures = LocalizationUtils.GetApplicationLanguages(connection);
			return cultures.Any(c => c.CultureId == cultureId);
		}

		/// <summary>
		/// Uses the cache or the configuration service. enabledOnly drops cultures whose Enabled
		/// flag is false.
		/// </summary>
		public static List<CultureRecord> GetSupportedCultures(string appId, bool enabledOnly)
		{
			var cultures = GetTenantCultures(appId);
			return enabledOnly ? cultures.Where(l => l.Enabled).ToList() : cultures;
		}

		/// <summary>
		/// Opens its own connection for the lookup; the list still comes from the cache when it is
		/// present there.
		/// </summary>
		public static List<CultureRecord> GetSupportedCultures(bool enabledOnly, ISessionContext sessionContext)
		{
			using (var conn = new Connection(sessionContext))
				return GetSupportedCultures(enabledOnly, conn, sessionContext.ApplicationID());
		}

		private static List<CultureRecord> GetSupportedCultures(bool enabledOnly, IConnection connection, string appId)
		{
			var cultures = GetTenantCultures(connection, appId);
			return enabledOnly ? cultures.Where(l => l.Enabled).ToList() : cultures;
		}

		/// <summary>
		/// Enabled cultures, with right-to-left cultures removed when the application does not
		/// allow them.
		/// </summary>
		public static List<CultureRecord> GetEnabledCultures(ISessionContext sessionContext)
		{
			var cultures = GetSupportedCultures(true, sessionContext);
			if (!RightToLeftTextCultureController.AllowRTLCultures(sessionContext.ApplicationID()))
			{
				// Right-to-left cultures are dropped here even when they are enabled.
				cultures = cultures.Where(c => !RightToLeftTextCultureController.IsRTLTextCulture(c.CultureId)).ToList();
			}
			return cultures;
		}

		/// <summary>
		/// Returns [id, display name] pairs for the known language packs whose id is in the
		/// tenant's supported list, sorted by display name. Packs missing from
		/// Global.Localization.LanguagePacks are left out.
		/// </summary>
		public static List<string[]> GetSupportedLanguagePacks(IConnection conn, string appId)
		{
			var ids = GetSupportedLanguagePackIds(conn, appId);
			var data = Global.Localization.LanguagePacks.Where(lp => ids.IndexOf(lp.Id) > -1).OrderBy(lp => lp.DisplayName);
			return data.Select(lp => new[] { lp.Id, lp.DisplayName }).ToList();
		}

		/// <summary>
		/// Every distinct non-default pack in the languages table, compared ignoring case, whatever
		/// its enabled flag or right-to-left policy. It reads the table directly, without the
		/// cache.
		/// </summary>
		public static List<string> GetAllLanguagePackIds(IConnection conn)
		{
			return
					LocalizationUtils
						.GetApplicationLanguages(conn)
						.Select(c => c.LanguagePack)
						.Where(lp => lp != Global.Localization.DefaultLanguagePack)
						.Distinct(StringComparer.OrdinalIgnoreCase)
						.ToList();
		}

		public static List<string> GetSupportedLanguagePackIds(ISessionContext sessionContext)
		{
			using (var conn = new Connection(sessionContext))
				return GetSupportedLanguagePackIds(conn, sessionContext.ApplicationID());
		}
		/// <summary>
		/// Distinct non-default packs of the enabled cultures, with right-to-left cultures removed
		/// unless they are allowed. Example: two enabled cultures that share one pack yield that
		/// pack once.
		/// </summary>
		public static List<string> GetSupportedLanguagePackIds(IConnection connection, string appId)
		{
			var cultures = GetSupportedCultures(true, connection, appId);
			try
			{
				if (!RightToLeftTextCultureController.AllowRTLCultures(connection.ApplicationID))
				{
					cultures = cultures.Where(c => !RightToLeftTextCultureController.IsRTLTextCulture(c.CultureId)).ToList();
				}

				// Packs are compared ignoring case, so ids that differ only in case count once.
				// The default pack is left out.
				return cultures.Select(c => c.LanguagePack).Where(lp => lp != Global.Localization.DefaultLanguagePack).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			}
			catch (Exception ex)
			{
				// If the right-to-left check or the projection fails, the error is logged and
				// packs are returned from the list as it stood at that point. This fallback
				// excludes the literal en-US instead of the configured default pack.
				_logAccess.LogError(SubSystemID.USER_INTERFACE, new LoggingContext(connection.ApplicationID), ex);
				return cultures.Select(c => c.LanguagePack).Where(lp => lp != "en-US").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			} 
		}

		/// <summary>
		/// Lists [culture id, label] for available languages that are not yet enabled, after the
		/// right-to-left filter. The label starts with the .NET display name of the culture.
		/// </summary>
		public static List<string[]> GetUnsupportedCultures(ISessionContext ctx)
		{
			var unsupportedCultures = new List<string[]>();
			var supportedCultures = GetEnabledCultures(ctx);
			var supportedLP = supportedCultures.Select(c => c.LanguagePack).ToList();
			var availableLanguages = Global.Localization.Languages.AvailableLanguages;

			if (!RightToLeftTextCultureController.AllowRTLCultures(ctx.ApplicationID()))
			{
				availableLanguages = availableLanguages.Where(c => !RightToLeftTextCultureController.IsRTLTextCulture(c)).ToList();
			}

			foreach (var lang in availableLanguages)
				if (supportedCultures.Find(c => c.CultureId == lang) == null)
				{
					var cultureName = CultureInfo.GetCultureInfo(lang).DisplayName;
					var lp = Global.Localization.GetLanguagePackByCulture(lang, ctx);
					// A culture whose pack is the default, or is already used by an enabled
					// culture, brings no new language, so its label notes that only the culture
					// will be added.
					if (lp == Global.Localization.DefaultLanguagePack || supportedLP.IndexOf(lp) >= 0)
						cultureName += " - not a new language, only culture will be added.";
					unsupportedCultures.Add(new[] { lang, cultureName });
				}
			return unsupportedCultures;
		}

		/// <summary>
		/// Writes one translation row keyed by pack, object type, object name and property. All
		/// four keys are checked first, and every missing one is named in a single exception.
		/// Example: an empty pack and an empty property give 'Import values cannot be null:
		/// Culture, Property Name.', with the plural wording because two were missing.
		/// </summary>
		public static InsertOrUpdateResult InsertOrUpdate(string languagePackId, string objectType, string objectName,
			string propertyName, string original, string translation, IConnection conn)
		{
			string importError = "";
			int i = 0;
			if (string.IsNullOrEmpty(languagePackId))
			{
				importError = "Culture";
				i++;
			}
			if (string.IsNullOrEmpty(objectType))
			{
				importError += (i > 0 ? ", " : "") + "Object Type";
				i++;
			}
			if (string.IsNullOrEmpty(objectName))
			{
				importError += (i > 0 ? ", " : "") + "Object Name";
				i++;
			}
			if (string.IsNullOrEmpty(propertyName))
			{
				importError += (i > 0 ? ", " : "") + "Property Name";
				i++;
			}
			if (i > 0)
				throw new Exception(i == 1
										? S._S("Import value cannot be null: {0}.", importError)
										: S._S("Import values cannot be null: {0}.", importError));

			// Existence is checked on the four keys only, not on the original text. An existing
			// row is updated unless original is null, in which case it stays as it is and Nothing
			// is returned. An absent row is inserted.
			if (StringExist(languagePackId, objectType, objectName, propertyName, conn))
			{
				if (original == null)
					return InsertOrUpdateResult.Nothing;
				MetaDataTranslationTable.Update(languagePackId, objectType, objectName, propertyName, original, translation,
											conn);
				return InsertOrUpdateResult.Update;
			}

			MetaDataTranslationTable.Insert(languagePackId, objectType, objectName, propertyName, original, translation, conn);
			return InsertOrUpdateResult.Insert;
		}

		/// <summary>
		/// Builds the statement instead of running it, with the same existence rule as
		/// InsertOrUpdate: null when the row exists and original is null, an update query when the
		/// row exists, and an insert query otherwise. Unlike InsertOrUpdate, it does not check the
		/// keys.
		/// </summary>
		public static InsertUpdate InsertOrUpdateQuery(string languagePackId, string objectType, string objectName,
			string propertyName, string original, string translation, IConnection conn)
		{
			InsertUpdate query = null;
			if (StringExist(languagePackId, objectType, objectName, propertyName, conn))
			{
				if (original == null)
					return query;

				return MetaDataTranslationTable.UpdateQuery(languagePackId, objectType, objectName, propertyName, original, translation, conn);
			}

			return MetaDataTranslationTable.InsertQuery(languagePackId, objectType, objectName, propertyName, original, translation, conn);
		}

		/// <summary>
		/// Import path for per-area spreadsheets, and it never inserts. Missing keys give Nothing
		/// instead of an exception. When no matching row exists it returns null, which the importer
		/// counts as skipped.
		/// </summary>
		private static InsertOrUpdateResult? Update(string languagePackId, string objectType, string objectName,
			string propertyName, string original, string translation, IConnection conn)
		{
			if (string.IsNullOrEmpty(languagePackId) || string.IsNullOrEmpty(objectType) || string.IsNullOrEmpty(objectName) ||
				string.IsNullOrEmpty(propertyName))
				return InsertOrUpdateResult.Nothing;

			// This StringExist overload also receives the original English text, which, as the
			// note on exported sheets says, must match the database for the row to be updated.
			if (StringExist(languagePackId, objectType, objectName, propertyName, original, conn))
			{
				if (original == null)
					return InsertOrUpdateResult.Nothing;
				MetaDataTranslationTable.UpdateAll(languagePackId, objectType, objectName, propertyName, original, translation,
											conn);
				return InsertOrUpdateResult.Update;
			}

			return null;
		}

		/// <summary>
		/// Adjusts a table's localized columns through CompositeTable. A failure is logged and
		/// added to the result as an error instead of being thrown, so a caller looping over tables
		/// goes on with the next one.
		/// </summary>
		public static DBMaintain.SyncResult SyncLocalizedFields(ISessionContext sessionContext, IConnection connection, TableMetaData tableMeta)
		{
			var syncRes = new DBMaintain.SyncResult { Ok = true };

			// Fast path: a table without any localizable field returns an Ok result without
			// touching the database.
			if (!tableMeta.Fields.Any(f => f.Value.IsLocalizable))
			{
				return syncRes;
			}

			try
			{
				var compositeTable = new CompositeTable(sessionContext, connection, false);
				syncRes = compositeTable.SyncLocalizedFields(tableMeta);
			}
			catch (Exception ex)
			{
                _logAccess.LogError(SubSystemID.CENTRAL_CONFIG_ADMIN, new LoggingContext(sessionContext.ApplicationID()), ex, S._S("Synchronization of localized fields failed for the {0} table.", tableMeta.TableName));
				syncRes.AddError(S._S("Synchronization of localized fields failed for the {0} table.", tableMeta.TableName));
			}

			return syncRes;
		}

		/// <summary>
		/// Runs the per-table sync for every table on one shared connection. The per-table results
		/// are not inspected here, so failures show up only in the log.
		/// </summary>
		public static void SyncLocalizedFields(ISessionContext sessionContext)
		{
			using (var connection = new Connection(sessionContext))
			{
				// The comparer puts composite contracts first, then orders tables by TableRef
				// ignoring case.
				foreach (var tableBrief in Meta.Readonly.GetAll<TableMetaData>(sessionContext).OrderBy(t=>t, CompositeContractFirstComparer.Instance))
				{
					SyncLocalizedFields(sessionContext, connection, tableBrief);
				}
			}
		}

		/// <summary>
		/// Every localized column name used in this class is built by this LocalizationUtils call.
		/// </summary>
		public static string GetLocalizedColumnName(string column, string languagePackId)
		{
			return LocalizationUtils.GetLocalizedColumnName(column, languagePackId);
		}

		/// <summary>
		/// Returns one localized column name per pack id, in the order of the input.
		/// </summary>
		public static IEnumerable<string> GetLocalizedColumnNames(string column, IEnumerable<string> languagePackIds)
		{
			var localizedColumnNames = new List<string>();
			languagePackIds.ToList().ForEach(lpId => localizedColumnNames.Add(GetLocalizedColumnName(column, lpId)));
			return localizedColumnNames;
		}

		/// <summary>
		/// Maps each culture id to the column of that culture's pack. Cultures that share a pack
		/// map to the same column, and ToDictionary throws on a duplicate culture id.
		/// </summary>
		public static Dictionary<string, string> GetLocalizedColumnNames(string column, IEnumerable<CultureRecord> cultures)
		{
			return cultures.ToDictionary(c => c.CultureId, c => GetLocalizedColumnName(column, c.LanguagePack));
		}

		/// <summary>
		/// Seeds translation rows for one pack from every metadata object of type T.
		/// MetaDataTranslationTable decides which properties are seeded.
		/// </summary>
		static void InitializeAllMetaDataEntities<T>(ISessionContext ctx, IConnection connection, string languagePackId) where T : class, IReadOnlyMetaData, new()
		{
			var objectsWithLocalizedProperties = Meta.Readonly.GetAll<T>(ctx);
			MetaDataTranslationTable.InitObjectTranslationCulture(
				languagePackId,
				objectsWithLocalizedProperties,
				connection
				);
		}

		/// <summary>
		/// Seeds one Name row per saved search, keyed by the search Id, with the current name as
		/// original and no translation. A row that already exists goes through InsertOrUpdate's
		/// update path.
		/// </summary>
		static void InitializeAllSavedSearches(IConnection connection, string languagePackId)
		{
			var selectQuery = new Query { Connection = connection };
			selectQuery.AddTable("Frs_def_searches");
			selectQuery.AddField("Id");
			selectQuery.AddField("Name");
			foreach (var record in selectQuery)
			{
				var locStr = record.tf["Name"].FetchString();
				var id = record.tf["Id"].GetString();
				InsertOrUpdate(languagePackId, "Frs_def_searches", id, "Name", locStr, null, connection);
			}
		}

        /// <summary>
        /// Seeds two rows per quick action, GroupName and Name, both keyed by the action Id and
        /// both without a translation yet.
        /// </summary>
        static void InitializeAllQuickActions(IConnection connection, string languagePackId)
        {
            var selectQuery = new Query { Connection = connection };
            selectQuery.AddTable("Frs_def_quick_actions");
            selectQuery.AddField("Id");
            selectQuery.AddField("Name");
            selectQuery.AddField("GroupName");
            foreach (var record in selectQuery)
            {
                var id = record.tf["Id"].GetString();
                InsertOrUpdate(languagePackId, "Frs_def_quick_actions", id, "GroupName", record.tf["GroupName"].GetString(), null, connection);
                InsertOrUpdate(languagePackId, "Frs_def_quick_actions", id, "Name", record.tf["Name"].GetString(), null, connection);
            }
        }


		/// <summary>
		/// Adds a localized display column for every translated validation list. The key
		/// table.field makes sure that several lists sharing one display field add the column only
		/// once per run. InitializeNamedValidationList also checks the schema itself.
		/// </summary>
		static void InitializeAllNamedValidationLists(ISessionContext ctx, IConnection connection, string cultureName)
		{
			var selectQuery = new Query { Connection = connection };
			selectQuery.AddTable("Frs_def_validation_lists");
			selectQuery.Distinct = true;
			selectQuery.AddField("RecId");
			selectQuery.AddField("TableRef");
			selectQuery.AddField("Definition");

			var processedTables = new Dictionary<string, bool>();
			foreach (var r in selectQuery)
			{
				var tableName = r.tf["TableRef"].FetchString();
				// A list id that has no definition in metadata is skipped.
				var listDef = Meta.Readonly.Get<IValidationListDefinition>(r.tf["RecId"].FetchString(), ctx);
				if (listDef == null)
					continue;

				var table = Meta.Readonly.Get<ITableMetaData>(tableName, ctx);
				// Untranslated lists, and display fields whose length is zero or less, are
				// skipped.
				if (!listDef.Translated || table.Fields[listDef.DisplayValue.FieldRef].Length <= 0)
					continue;

				// Trimmed, so names that differ only in padding share one key.
				var key = table.TableName.Trim() + "." + listDef.DisplayValue.FieldRef.Trim();
				if (!processedTables.ContainsKey(key))
				{
					InitializeNamedValidationList(table.TableName, listDef.DisplayValue.FieldRef, table.Fields[listDef.DisplayValue.FieldRef].Length, ctx, connection, cultureName);
					processedTables.Add(key,true);
				}
			}
		}

		/// <summary>
		/// Validation tables add localized display value column to
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="ctx"></param>
		/// <param name="connection"></param>
		/// <param name="languagePackId"></param> 
		public static void InitializeNamedValidationList(string tableName, string displayField, int length, ISessionContext ctx, IConnection connection, string languagePackId)
		{
			// The schema lookup compares lower-cased names, so an existing column in any letter
			// case stops a second add. A new column is nullable text sized like the display field,
			// so every existing row starts without a translation.
			var localizedColumnName = GetLocalizedColumnName(displayField, languagePackId);
			if (SchemaQuery.GetTableSchema(connection, tableName, null, true).columns.ContainsKey(localizedColumnName.ToLower()))
				return;
			var col = new DBColumnText
			{
				Name = localizedColumnName,
				DataType = MetaDataDefinition.DBDataType.STRING,
				Length = length,
				Nullable = true
			};
            DDL.AddColumn(connection, tableName, col);
		}

		/// <summary>
		/// Drops the localized display column of each translated validation list for the pack.
		/// Lists that share a display field cause only one drop.
		/// </summary>
		public static void DeleteAllValidationListCulture(ISessionContext ctx, IConnection connection, string languagePackId)
		{
			var selectQuery = new Query { Connection = connection };
			selectQuery.AddTable("Frs_def_validation_lists");
			selectQuery.Distinct = true;
			selectQuery.AddField("RecId");
			selectQuery.AddField("TableRef");
			selectQuery.AddField("Definition");

			var droppedColumns = new HashSet<string>();
			foreach (var r in selectQuery)
			{
				var tableName = (string)r.tf["TableRef"];
				var listDef = Meta.Readonly.Get<IValidationListDefinition>(r.tf["RecId"].FetchString(), ctx);
				if (listDef == null || !listDef.Translated)
					continue;

				var table = Meta.Readonly.Get<ITableMetaData>(tableName, ctx);
				var localizedColumnName = GetLocalizedColumnName(table.Fields[listDef.DisplayValue.FieldRef].FieldName, languagePackId);
				// Skips a column that was already dropped in this loop or that is not in the
				// table's current schema.
				if (droppedColumns.Contains(table.TableName + "." + localizedColumnName) ||
					!SchemaQuery.GetTableSchema(connection, table).columns.ContainsKey(localizedColumnName))
					continue;

				DDL.DropColumn(connection, table.TableName, localizedColumnName);
				droppedColumns.Add(table.TableName + "." + localizedColumnName);
			}
		}

		/// <summary>
		/// Adds a culture in a single pass for upgrades and returns messages instead of throwing.
		/// Compared with AddNewCulture, it seeds only the validation-list columns and the table
		/// metadata. The transaction is committed before SyncLocalizedFields, which opens its own
		/// connection.
		/// </summary>
		public static string[] AddNewCultureForUpgrade(ISessionContext ctx, string cultureName)
		{
			var message = new List<string>();

			using (var conn = new Connection(ctx))
			{
				// The pack is resolved from the culture id alone, before the culture row exists.
				var languagePackId = Global.Localization.GetLanguagePackByCulture(cultureName, ctx);

				if (!IsCultureSupportedLive(cultureName, conn))
				{
					message.Add(String.Format("Culture '{0}' is not supported.  It is now added.", cultureName));
					var count = LocalizationUtils.GetLanguagePackCount(languagePackId, conn);
					// A pack that is the default, or already has rows, needs no seeding, so only
					// the culture row is inserted and the messages are returned.
					if (languagePackId == Global.Localization.DefaultLanguagePack || count > 0)
					{
						AddCultureRecord(cultureName, conn, ctx);
						return message.ToArray();
					}
				}

				// Seeding and the culture row share one transaction, so a failure before the
				// commit leaves none of them behind.
				var trans = conn.StartTransaction();
				try
				{
					InitializeAllNamedValidationLists(ctx, conn, languagePackId);
					InitializeAllMetaDataEntities<TableMetaData>(ctx, conn, languagePackId);
					// Checked again inside the transaction, so a culture that was already present,
					// and skipped the first branch, is not inserted twice.
					if (!IsCultureSupportedLive(cultureName, conn))
						AddCultureRecord(cultureName, conn, ctx);
					trans.Commit();

					SyncLocalizedFields(ctx);
				}
				catch (Exception ex)
				{
					// The work is rolled back and the failure is reported as a message; nothing is
					// thrown to the caller.
					trans.Rollback();
					message.Add(String.Format("Adding culture was failed with the following message: '{0}'", ex.Message));
				}
			}
			return message.ToArray();
		}

		/// <summary>
		/// Runs one step of adding a culture per call and returns stepsCompleted = stepNumber + 1
		/// for the next call. Step 0 seeds validation-list columns; steps 1 to 11 seed translation
		/// rows for one kind of object each; step 12 inserts the culture row and syncs localized
		/// fields; step 13 seeds object matching and is the last. Each call works in its own
		/// transaction, so a failure rolls back only that step.
		/// </summary>
		public static NextStepDescription AddNewCulture(ISessionContext ctx, string cultureName, int stepNumber)
		{
			using (var conn = new Connection(ctx))
			{
				var languagePackId = Global.Localization.GetLanguagePackByCulture(cultureName, ctx);
                // Step 0 first refuses a culture that is already on the tenant list. If the pack
                // is the default, or already has rows, nothing needs seeding: the culture row is
                // inserted and the result jumps to 13 completed, marked as the last step.
                if (stepNumber == 0)
				{ 
					// Uses the cached list, which includes disabled cultures.
					if (IsCultureSupported(cultureName, conn, ctx.ApplicationID()))
						throw new ApplicationException(String.Format("Culture '{0}' is already added", cultureName));
					var count = LocalizationUtils.GetLanguagePackCount(languagePackId, conn);
					if (languagePackId == Global.Localization.DefaultLanguagePack || count > 0)
					{
						AddCultureRecord(cultureName, conn, ctx);
                        return new NextStepDescription{stepsCompleted = 13,wasLastStep = true,nextStepDescription = NextStepDescription[10]};
					} 
				}
				
                var trans = conn.StartTransaction();
				try
				{
                    // Built before the work runs, so the description names the following step.
                    // Example: stepNumber 2 reports 3 completed and entry 2, form metadata, which
                    // step 3 performs.
                    var retStep = new NextStepDescription{stepsCompleted = stepNumber + 1,wasLastStep = false,nextStepDescription = NextStepDescription[stepNumber]};
					switch (stepNumber)
				    {
						case 0:
							InitializeAllNamedValidationLists(ctx, conn, languagePackId);
							break;
                        case 1:
                            InitializeAllQuickActions(conn, languagePackId);
                            break;
						case 2:
							InitializeAllMetaDataEntities<TableMetaData>(ctx, conn, languagePackId);
							break;
						case 3:
							InitializeAllMetaDataEntities<FormMetaData>(ctx, conn, languagePackId);
							break;
						case 4:
							InitializeAllMetaDataEntities<GridMetaData>(ctx, conn, languagePackId);
							break;
						case 5:
							InitializeAllMetaDataEntities<LayoutMetaData>(ctx, conn, languagePackId);
							break;
						case 6:
							InitializeAllMetaDataEntities<RoleWindowOptions>(ctx, conn, languagePackId);
							break;
						case 7:
							InitializeAllSavedSearches(conn, languagePackId);
							break;
						case 8:
							DashboardLocalizationController.InitializeAllDashboards(conn, languagePackId);
							break;
						case 9:
                            DashboardLocalizationController.InitializeAllDashboardParts(conn, languagePackId);
							break;
						case 10:
							InitializeAllMetaDataEntities<BrandingOptions>(ctx, conn, languagePackId);
							break;
						case 11:
							//User and access roles
							InitializeRolesDisplayName(ctx, conn, languagePackId);
							break;
						case 12:
							AddCultureRecord(cultureName, conn, ctx);
							// Step 12 commits before SyncLocalizedFields, which opens its own
							// connection. The commit after the switch is skipped for this step.
							trans.Commit();

							SyncLocalizedFields(ctx);
							break;
                        case 13:
					                // Object matching translations are written by
					                // AddPropertyTranslation on separate connections, outside this
					                // transaction.
					                InitializeObjectMatching(ctx, languagePackId);
                            retStep.wasLastStep = true;
				            	break;
						// Any step number outside 0 to 13 throws here; the exception is caught
						// below, the transaction is rolled back and the error is thrown again
						// wrapped.
						default:
						    throw new ApplicationException("Adding culture was failed with the following message: '{0}'");
				    }
				    if (stepNumber != 12)
						trans.Commit();

					return retStep;
				}
				catch (Exception ex)
				{
					// Every failure, including one raised inside the switch, surfaces as an
					// ApplicationException that carries only the inner message.
					trans.Rollback();
					throw new ApplicationException(String.Format("Adding culture was failed with the following message: '{0}'", ex.Message));
				}
			}
		}

		/// <summary>
		/// Seeds a translation row for every button label and filter name of each object matching,
		/// for the top-level search sources and their child sources. Keys come from GetButtonKey
		/// and GetFilterKey: top-level sources pass an empty parent name, and child sources pass
		/// their parent's SourceName.
		/// </summary>
		private static void InitializeObjectMatching(ISessionContext ctx, string languagePackId)
		{
			// Loads every object matching of the tenant, using the request of the session's HTTP
			// context.
			var objectMathcings = ObjectMatchingController.GetAllObjectMatchings(ctx, ObjectMatchingChangeLoggerHelper.UpdateObjectMatching,
				 ObjectMatchingLocalizationHelper.Instance, ctx.GetHttpContext().Request);
			foreach (var o in objectMathcings)
			{
				foreach (var s in o.SearchSources)
				{
					foreach (var b in s.SourceConfig.Buttons)
					{
						AddPropertyTranslation(
							new PropertySpecifier
							{
								English = b.Label,
								ObjectType = "Frs_def_object_matching",
								ObjectName = o.Name,
								PropertyName = ObjectMatchingController.GetButtonKey(string.Empty, s.SourceName, b.Label)
							}, languagePackId, ctx);
					}

					// A source without filters has a null FilterConfig and is skipped.
					if (s.FilterConfig != null)
					{
						foreach (var filter in s.FilterConfig)
						{
							AddPropertyTranslation(
								new PropertySpecifier
								{
									English = filter.Name,
									ObjectType = "Frs_def_object_matching",
									ObjectName = o.Name,
									PropertyName = ObjectMatchingController.GetFilterKey(string.Empty, s.SourceName, filter.Name)
								}, languagePackId, ctx);
						}
					}

					// Child sources put their parent's SourceName in the key, so equal labels
					// under different parents get different property names.
					foreach (var cs in s.ChildObjectsSources)
					{
						foreach (var b in cs.SourceConfig.Buttons)
						{
							AddPropertyTranslation(
								new PropertySpecifier
								{
									English = b.Label,
									ObjectType = "Frs_def_object_matching",
									ObjectName = o.Name,
									PropertyName = ObjectMatchingController.GetButtonKey(s.SourceName, cs.SourceName, b.Label)
								}, languagePackId, ctx);
						}

						if (cs.FilterConfig != null)
						{
							foreach (var filter in cs.FilterConfig)
							{
								AddPropertyTranslation(
									new PropertySpecifier
									{
										English = filter.Name,
										ObjectType = "Frs_def_object_matching",
										ObjectName = o.Name,
										PropertyName = ObjectMatchingController.GetFilterKey(s.SourceName, cs.SourceName, filter.Name)
									}, languagePackId, ctx);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes each role's desktop display name for the pack, taking columns 0 and 2 of each row
		/// returned by GetRoles.
		/// </summary>
		private static void InitializeRolesDisplayName(ISessionContext ctx, IConnection conn, string languagePack)
		{
			var roleController = new AppDesignRoleController();
			var roles = roleController.GetRoles(true, ctx);
			foreach (var role in roles)
			{
				roleController.InsertRoleDesktopDisplayNameInTranslationTable(languagePack, role[0], role[2], conn, ctx.ApplicationID());
			}
		}

		/// <summary>
		/// Removes a culture. When the pack is the default, or its count is above one, only the
		/// culture row is removed and the pack's translations stay. Otherwise the pack's
		/// validation-list columns and translation rows, and the culture row, are deleted in one
		/// transaction, and localized fields are synced afterwards.
		/// </summary>
		public static void DeleteCulture(ISessionContext ctx, string cultureName)
		{
			var languagePackId = Global.Localization.GetLanguagePackByCulture(cultureName, ctx);
		
			// The native culture is compared ignoring case and is refused with an exception.
			if (cultureName.ToLower() == ctx.NativeLanguageId().ToLower())
				throw new ApplicationException(string.Format("Culture '{0}' is application's native culture which is impossible to delete", cultureName));

			using (var conn = new Connection(ctx))
			{

				// Deleting a culture the tenant does not have is a no-op.
				if (!IsCultureSupported(cultureName, conn, ctx.ApplicationID()))
					return;

				if (languagePackId == Global.Localization.DefaultLanguagePack || LocalizationUtils.GetLanguagePackCount(languagePackId, conn) > 1)
				{
					DeleteCultureRecord(cultureName, conn);
                    SyncLocalizedFields(ctx);
					return;
				}
				var trans = conn.StartTransaction();
				try
				{
                    DeleteLanguagePack(languagePackId, conn, ctx);
                    DeleteCultureRecord(cultureName, conn);
                    trans.Commit();

                    SyncLocalizedFields(ctx);
                    trans = conn.StartTransaction();
                    trans.Commit();
				}
				catch (Exception ex)
				{
					if(trans != null)
                    trans.Rollback();
					throw new ApplicationException(String.Format("Deleting culture was failed with the following message: '{0}'", ex.Message));
				}
			}
		}

		/// <summary>
		/// Inserts the languages row with the .NET display name and the resolved pack, then clears
		/// the tenant culture cache so culture lists include the new entry. GetCultureInfo throws
		/// for an unknown culture id before anything is written.
		/// </summary>
		public static void AddCultureRecord(string cultureId, IConnection conn, ISessionContext context)
		{
			CultureInfo culture = CultureInfo.GetCultureInfo(cultureId);
			using (var insert = new Insert("frs_def_Languages") { Connection = conn })
			{
				insert.SetValue("Culture", cultureId);
				insert.SetValue("DisplayName", culture.DisplayName);
				insert.SetValue("LanguagePack", Global.Localization.Languages.GetLanguagePackByCulture(cultureId, context));
				insert.Execute();
				ResetCultureCacheKey(conn.ApplicationID);
			}
		}

		/// <summary>
		/// Deletes the property's translation rows, passing null as the pack.
		/// </summary>
		public static void DeletePropertyTranslation(PropertySpecifier p, ISessionContext context)
		{
			using (var conn = new Connection(context))
				MetaDataTranslationTable.Delete(null, p.ObjectType, p.ObjectName, p.PropertyName, conn);
		}

		/// <summary>
		/// Drops the pack's localized validation-list columns, then deletes translation rows with
		/// only the pack set and the object fields left null.
		/// </summary>
		public static void DeleteLanguagePack(string languagePack, IConnection conn, ISessionContext ctx)
		{
            DeleteAllValidationListCulture(ctx, conn, languagePack);
			MetaDataTranslationTable.Delete(languagePack, null, null, null, conn);
		}

		/// <summary>
		/// Turns an area and an area type into the object name used for lookups. Areas with one
		/// object per target return the target name. For other areas, 'all' becomes the
		/// comma-joined ids of every area type, for example grids GridA and GridB give
		/// 'GridA,GridB'. Any other area type is returned unchanged.
		/// </summary>
		private static string GetObjectName(string areaType, string area, string targetName, string targetType, string objectType, ISessionContext context)
		{
			var code = areaType;
			switch (area)
			{
				case "fields": //Fields have only 'all' area type 
				case "properties":  //Properties have only 'all' area type
				case "topleveltabs":
				case "toplinks":
				case "bottomlinks":
				case "buttons":
				case "filters":
					return targetName;
				default:
					if (areaType == "all")
					{
						// includeAll is false, so the 'all' marker is not part of the joined list.
						// The trailing comma left by Aggregate is trimmed below.
						code = GetAreaTypes(targetType, targetName, area, objectType, false, context).Aggregate(string.Empty, (current, type) => current + (type[0] + ","));
						if (!string.IsNullOrEmpty(code))
							code = code.TrimEnd(',');
					}
					break;
			}
			return code;
		}

		/// <summary>
		/// Adds one query record to the grid rows, merging records that share culture, type, name
		/// and property. The key joins those values without a separator.
		/// </summary>
		private static void ReadStringsGridRow(bool suggestTranslation, bool isAll, string objectType, Dictionary<string, StringsGridRow> data, Record r, string from, string to, string createdBy, string createdDateTime,string modifiedBy,string lastModifiedDateTime, ISessionContext context)
		{
			var propertyName = r.tf["t1.PropertyName"].FetchString();
			var objectName = r.tf["t1.ObjectName"].FetchString();
			var key = r.tf["t1.Culture"].FetchString() + objectType + objectName + propertyName;
			var suggestion =string.Empty;
			if (suggestTranslation)
			{
				suggestion = r.tf["Suggestion"].FetchString();
				if (!string.IsNullOrEmpty(suggestion))
				{
					suggestion = suggestion.Trim();
				}
			}

			// The first record for a key creates the row; in the combined 'all' view the property
			// is shown as objectName/propertyName. Later records with the same key only add
			// suggestions. Each suggestion is trimmed, stored once, and fills an empty translation
			// with isSuggested set, so the first non-empty suggestion wins.
			if (!data.ContainsKey(key))
			{
				var value = new StringsGridRow
				{
					id = DataLayer.ODB.NewGuid(context.ApplicationID()),
					targetName = objectName,
					objectType = objectType,
					propertyName = propertyName,
					propertyDisplayName = isAll ? string.Format("{0}/{1}", objectName, propertyName) : propertyName,
					from = r.tf[from].GetString().Trim(),
					to = r.tf[to].GetString().Trim(),
					english = r.tf["t1.InEnglish"].GetString().Trim(),
					createdBy = (string) r.tf[createdBy],
					createdDateTime = (DateTime) r.tf[createdDateTime],
					modifiedBy = (string)r.tf[modifiedBy],
					modifiedDateTime = (DateTime)r.tf[lastModifiedDateTime]
				};

				if (suggestTranslation && !string.IsNullOrEmpty(suggestion))
				{
					if(value.suggestions == null)
					{
						value.suggestions = new List<string>();
					}
					value.suggestions.Add(suggestion);

					if(string.IsNullOrEmpty(value.to))
					{
						value.to = suggestion;
						value.isSuggested = true;
					}
				}

				data.Add(key, value);
			}
			else
			{
				if (suggestTranslation && !string.IsNullOrEmpty(suggestion))
				{
					if(data[key].suggestions == null)
					{
						data[key].suggestions = new List<string>();
					}

					if(!data[key].suggestions.Contains(suggestion))
					{
						data[key].suggestions.Add(suggestion);
					}

					if(string.IsNullOrEmpty(data[key].to))
					{
						data[key].to = suggestion;
						data[key].isSuggested = true;
					}
				}
			}
		}

		/// <summary>
		/// Variant for listings that span object types. The type comes from each record, duplicate
		/// records after the first are ignored, and no suggestions are read.
		/// </summary>
		private static void ReadAllStringsGridRow(Dictionary<string, StringsGridRow> data, Record r, string from, string to, string createdBy, string createdDateTime, string modifiedBy, string lastModifiedDateTime, ISessionContext context)
		{
			var objectType = r.tf["t1.ObjectType"].FetchString();
			var propertyName = r.tf["t1.PropertyName"].FetchString();
			var objectName = r.tf["t1.ObjectName"].FetchString();

			var key = r.tf["t1.Culture"].FetchString() + objectType + objectName + propertyName;

			if (!data.ContainsKey(key))
			{
				var value = new StringsGridRow
				{
					id = DataLayer.ODB.NewGuid(context.ApplicationID()),
					targetName = objectName,
					objectType = objectType,
					propertyName = propertyName,
					propertyDisplayName = propertyName,
					from = r.tf[from].GetString().Trim(),
					to = r.tf[to].GetString().Trim(),
					english = r.tf["t1.InEnglish"].GetString().Trim(),
					createdBy = (string)r.tf[createdBy],
					createdDateTime = (DateTime)r.tf[createdDateTime],
					modifiedBy = (string)r.tf[modifiedBy],
					modifiedDateTime = (DateTime)r.tf[lastModifiedDateTime]
				};

				data.Add(key, value);
			}
		}

		/// <summary>
		/// The default overload puts the 'all' entry first.
		/// </summary>
		public static IEnumerable<string[]> GetAreaTypes(string targetType, string targetName, string area, string objectType, ISessionContext context)
		{
			return GetAreaTypes(targetType, targetName, area, objectType, true, context);
		}

		/// <summary>
		/// Fills [id, display] pairs by target type: business objects, roles, object matchings or
		/// pick-list objects. An unknown target type yields an empty list.
		/// </summary>
		public static IEnumerable<string[]> GetAreaTypes(string targetType, string targetName, string area, string objectType, bool includeAll, ISessionContext context)
		{
			var data = new List<string[]>();

			switch (targetType)
			{
				case "businessobject":
					GetBusinessObjectAreaTypes(targetName, context, area, objectType, data);
					break;
				case "role":
					GetRoleAreaTypes(targetName, context, area, objectType, data);
					break;
				case "objectmatching":
					GetObjectMatchingTypes(targetName, context, area, objectType, data);
					break;
				case "picklistobjects":
					GetValidationBusinessAreaTypes(targetName, context, area, objectType, data);
					break;
			}
			// 'all' is added only when something was found, so an empty area offers no choices at
			// all.
			if (data.Count > 0 & includeAll)
				data.Insert(0, new[] { "all", "All" });
			return data;
		}

		/// <summary>
		/// Lists the buttons or filters of one object matching, top-level sources first and then
		/// each child source. Ids are built as in InitializeObjectMatching, so they match the
		/// stored property names. Other areas add nothing.
		/// </summary>
		private static void GetObjectMatchingTypes(string targetName, ISessionContext context, string area, string objectType, List<string[]> data)
		{
			var objectMathcings = ObjectMatchingController.GetObjectMatchingByName(targetName, context, ObjectMatchingChangeLoggerHelper.UpdateObjectMatching, ObjectMatchingLocalizationHelper.Instance);

			switch (area)
			{
				case "buttons":
					{
						foreach (var o in objectMathcings.SearchSources)
						{
							foreach (var b in o.SourceConfig.Buttons)
							{
								data.Add(new[] { ObjectMatchingController.GetButtonKey(string.Empty, o.SourceName, b.Label), b.Label });
							}

							foreach (var cs in o.ChildObjectsSources)
							{
								foreach (var b in cs.SourceConfig.Buttons)
								{
									data.Add(new[] { ObjectMatchingController.GetButtonKey(o.SourceName, cs.SourceName, b.Label), b.Label });
								}
							}

						}
						break;
					}
				case "filters":
					{
						foreach (var o in objectMathcings.SearchSources)
						{
							if (o.FilterConfig != null)
							{
								foreach (var filter in o.FilterConfig)
								{
									data.Add(new[] { ObjectMatchingController.GetFilterKey(string.Empty, o.SourceName, filter.Name), filter.Name });
								}
							}
							foreach (var cs in o.ChildObjectsSources)
							{
								if (cs.FilterConfig != null)
								{
									foreach (var filter in cs.FilterConfig)
									{
										data.Add(new[] { ObjectMatchingController.GetFilterKey(o.SourceName, cs.SourceName, filter.Name), filter.Name });
									}
								}
							}

						}
						break;
					}
			}
		}

		/// <summary>
		/// Role areas are identified by position: the id is the zero-based index as an
		/// invariant-culture string, so the third top link gets '2'. Reordering a role's tabs or
		/// links therefore changes which entry an id points to. The properties area adds nothing.
		/// </summary>
		private static void GetRoleAreaTypes(string targetName, ISessionContext context, string area, string objectType, List<string[]> data)
		{
			var roleController = new AppDesignRoleController();
			var roleData = roleController.GetRoleReadOnly(targetName, context);

			switch (area)
			{
				case "properties":
					{
						//Fields have only 'all' area type
						break;
					}
				case "topleveltabs":
					{
						// Workspaces are numbered by their position in the role's window options.
						for (int i = 0; i < roleData.WindowOptions.Workspaces.Count; i++)
						{
							var workspace = roleData.WindowOptions.Workspaces[i];
							data.Add(new[] { i.ToString(CultureInfo.InvariantCulture), workspace.tabTitle });
						}
						break;
					}
				case "toplinks":
					{
						var topLinks = roleData.BrandingOptions.TopLinks;
						for (int i = 0; i < topLinks.Count; i++)
						{
							var link = topLinks[i];
							data.Add(new[] { i.ToString(CultureInfo.InvariantCulture), link.DisplayName });
						}
						break;
					}
				case "bottomlinks":
					{
						var bottomLinks = roleData.BrandingOptions.BottomLinks;
						for (int i = 0; i < bottomLinks.Count; i++)
						{
							var link = bottomLinks[i];
							data.Add(new[] { i.ToString(CultureInfo.InvariantCulture), link.DisplayName });
						}
						break;
					}
			}
		}

		/// <summary>
		/// Lists the choices for one business object; an unknown name throws. Fields hidden from
		/// the UI are left out, and the field name is shown when no designer name is set. Grids and
		/// forms are listed by name, sorted, with the name as both id and display. Searches and
		/// quick actions use their ids.
		/// </summary>
		private static void GetBusinessObjectAreaTypes(string targetName, ISessionContext context, string area, string objectType, List<string[]> data)
		{
			var table = Meta.Readonly.Get<ITableMetaData>(targetName, context);
			if (table == null)
				throw new Exception(S._S("Business Object or Role with name '{0}' was not found", targetName));

			switch (area)
			{
				case "fields":
					//Fields have only 'all' area type
                    foreach (var f in table.Fields)
					{
                        IFieldMetaData fm = f.Value;
						if (fm.HideFromUI)
							continue;
						data.Add(new[]
						         	{
										fm.FieldName,
						         		!string.IsNullOrEmpty(fm.DesignerName) ? fm.DesignerName : fm.FieldName
						         	});
					}
					break;
				case "grids":
				case "gridproperties":
					var grids = Meta.Readonly.GetAllBrief<IGridMetaDataBrief>(context).Where(g => g.TableRef == targetName).Select(g => g.Name).OrderBy(s => s).ToList();
					ConvertToTwoDimensionalArray(data, grids);
					break;
				case "forms":
				case "formproperties":
					var forms = Meta.Readonly.GetAllBrief<IFormMetaDataBreif>(context).Where(f => f.TableRef == targetName).Select(f => f.Name).OrderBy(s => s).ToList();
					ConvertToTwoDimensionalArray(data, forms);
					break;
				case "searches":
					var searches = HEAT.ObjectMatching.Controllers.SearchController.GetSearchList(targetName, context);
					foreach (var s in searches)
					{
						data.Add(new[] {s.Id.ToString(), s.Name});
					}
					break;
				case "quickactions":
					var actions = QuickActionsController.GetQuickActionsList(targetName, string.Empty, string.Empty, false, false, context);
					foreach (var a in actions)
					{
						// A quick-action group adds its items, and the continue keeps the group
						// itself out of the list.
						if (a is ActionGroup)
						{
						    var group = (ActionGroup)a;
						    foreach (var i in group.Items)
						    {
						        data.Add(new[] {i.ActionId.ToString(), i.Name});
						    }
						    continue;
						}
                        data.Add(new[] { a.ActionId.ToString(), a.Name });
					}
					break;
				case "layouts":
					// Layouts are ordered by name and use the name as both id and display.
					var layouts = Meta.Readonly.GetAllBrief<ILayoutMetaDataBrief>(context).Where(l => l.TableRef == targetName).OrderBy(l => l.Name)
						.Select(l => new[] { l.Name, l.Name });
					data.AddRange(layouts);
					break;
				case "filterelements":
					//Filterelements have only 'all' area type
					data.Add(new[] {targetName, targetName});
					break;
			}
		}

		/// <summary>
		/// Pairs each name with itself as [id, display].
		/// </summary>
		private static void ConvertToTwoDimensionalArray(List<string[]> data, List<string> gridsNames)
		{
			foreach (var gridName in gridsNames)
			{
				data.Add(new[] { gridName, gridName });
			}
		}

		/// <summary>
		/// Saves grid edits for one language. Existing pick-list rows go through
		/// UpdateTranslationForPickList, other existing rows are updated with a null original, and
		/// new rows are inserted with the English text as original. Afterwards the cached metadata
		/// of each distinct target is reset.
		/// </summary>
		public static void SaveLocalizationStrings(List<StringsGridRow> rows, string toLanguage, string area, ISessionContext context)
		{
			var cacheList = new Dictionary<string, Type>();
			using (var conn = new Connection(context))
			{
				foreach (var row in rows)
				{
					if (!row.isNew)
					{
						if (row.objectType == PICKLIST_ITEMS_OBJECT_TYPE)
						{
							UpdateTranslationForPickList(toLanguage, row.targetName, row.propertyName, row.from, row.to, context);
						}
						else
						{
							MetaDataTranslationTable.Update(toLanguage, row.objectType, row.targetName, row.propertyName, null, row.to, conn);
						}
					}
					else
						MetaDataTranslationTable.Insert(toLanguage, row.objectType, row.targetName, row.propertyName, row.english, row.to, conn);

					// Only the first row of each target records a cache entry. All rows share the
					// type mapped from the single area argument, and an area missing from areas
					// leaves the cache untouched.
					if (!cacheList.ContainsKey(row.targetName) && areas.ContainsKey(area))
						cacheList.Add(row.targetName, areas[area]);
				}
				foreach (var entry in cacheList)
				{
					var type = entry.Value;
					var id = entry.Key;
					CleanupCacheEntry(context, toLanguage, type, id);
				}
			}
		}

		/// <summary>
		/// Resets the cached metadata item for the given id and type.
		/// </summary>
		private static void CleanupCacheEntry(ISessionContext context, string toLanguage, Type type, string id)
		{
			Meta.Readonly.ResetCacheItem(id, type, context);
		}

		/// <summary>
		/// Writes rows to one or more worksheets laid out as in Columns: hidden row 0 holds the
		/// language code, row 1 the headers, and data starts at row 2. Example: 70000 rows put
		/// 65534 in the first sheet; since 70000 &gt; 65534, a second sheet takes the remaining
		/// 4466; 70000 is not above 131068, so the loop stops.
		/// </summary>
		public static IWorkbook ExportToExcel(List<StringsGridRow> rows, string toLanguage, string toLangDisplay, string fromLangDisplay, string area, ISessionContext context)
		{
			const string systemColumnComment = "This is system column and shouldn't be changed.";
			IWorkbook workbook = Factory.GetWorkbook();
			var sheetCounter = 1;
			var isNewSheet = false;
            IWorksheet sheet = null;
            var iter = 0;

			do
			{
			    sheet = workbook.Worksheets["Sheet" + sheetCounter.ToString()];
				int rowIdx = 0;
				GenerateHeader(ref rowIdx, sheet, toLangDisplay, toLanguage, fromLangDisplay);
		
		        // iter carries on across sheets while rowIdx restarts after each header, so no row
		        // is written twice or dropped.
		        for (; rowIdx < maxRowCountinXls && iter < rows.Count;rowIdx++,iter++)
		        {
                        // Each system cell gets a note not to change it, because import relies on
                        // these cells to find the row again.
                        sheet.Cells[rowIdx, (int)Columns.ObjectType].Formula = rows[iter].objectType;
                        sheet.Cells[rowIdx, (int)Columns.ObjectType].AddComment(systemColumnComment);
                        sheet.Cells[rowIdx, (int)Columns.ObjectName].Formula = rows[iter].targetName;
                        sheet.Cells[rowIdx, (int)Columns.ObjectName].AddComment(systemColumnComment);
                        sheet.Cells[rowIdx, (int)Columns.PropertyName].Formula = rows[iter].propertyName;
                        sheet.Cells[rowIdx, (int)Columns.PropertyName].AddComment(systemColumnComment);
                        sheet.Cells[rowIdx, (int)Columns.NativeLanguage].Formula = rows[iter].english ?? string.Empty;
                        sheet.Cells[rowIdx, (int)Columns.NativeLanguage].AddComment(systemColumnComment);
                        sheet.Cells[rowIdx, (int)Columns.Area].Formula = area ?? string.Empty;
                        sheet.Cells[rowIdx, (int)Columns.Area].AddComment(systemColumnComment);
                        sheet.Cells[rowIdx, (int)Columns.FromLanguage].Formula = rows[iter].from ?? string.Empty;
				        // Index 6 is Columns.Translation.
				        sheet.Cells[rowIdx, 6].Formula = rows[iter].to ?? string.Empty;
		        }

		        if (rows.Count > (sheetCounter * (maxRowCountinXls - 2)))
		        {
			        sheetCounter++;
					workbook.Worksheets.Add();
			        isNewSheet = true;
		        }
		        else
			        isNewSheet = false;

			} while (isNewSheet);

			return workbook;
		}

        /// <summary>
        /// Same paging as ExportToExcel, for listings across areas. The Area column is left empty,
        /// no cell notes are added, and sheets are named with their number.
        /// </summary>
        public static IWorkbook ExportAllToExcel(List<StringsGridRow> rows, string toLanguage, string toLangDisplay, string fromLangDisplay, string area, SessionContext sessionContext)
        {
            IWorkbook workbook = Factory.GetWorkbook();
            var iter = 0;
            var sheetCounter = 1;
            IWorksheet sheet = null;            
            var isNewSheet = false;
            
			do
			{
			    sheet = workbook.Worksheets["Sheet" + sheetCounter.ToString()];
				int rowIdx = 0;
				GenerateAllHeader(ref rowIdx, sheet, toLangDisplay, toLanguage, sheetCounter);
				for (; rowIdx < maxRowCountinXls && iter < rows.Count; rowIdx++, iter++)
				{
						sheet.Cells[rowIdx, (int) Columns.ObjectType].Formula = rows[iter].objectType;
						sheet.Cells[rowIdx, (int) Columns.ObjectName].Formula = rows[iter].targetName;
						sheet.Cells[rowIdx, (int) Columns.PropertyName].Formula = rows[iter].propertyName;
						sheet.Cells[rowIdx, (int) Columns.NativeLanguage].Formula = rows[iter].english ?? string.Empty;
						sheet.Cells[rowIdx, (int) Columns.FromLanguage].Formula = rows[iter].from ?? string.Empty;
						sheet.Cells[rowIdx, 6].Formula = rows[iter].to ?? string.Empty;
				}

				// As in ExportToExcel, a new sheet is added only when rows remain beyond
				// sheetCounter * 65534.
				if (rows.Count > (sheetCounter*(maxRowCountinXls - 2)))
				{
					sheetCounter++;
					workbook.Worksheets.Add();
					isNewSheet = true;
				}
				else
					isNewSheet = false;

			} while (isNewSheet);

			return workbook;
		}

		/// <summary>
		/// Import accepts a sheet only when these five header texts match exactly. The
		/// from-language and translation headers depend on the language and are not checked.
		/// </summary>
		private static bool IsHeaderValid(IWorksheet sheet, int headerRowIdx)
		{
			return sheet.Cells[headerRowIdx, (int) Columns.ObjectType].Formula == "Object Type" &&
				sheet.Cells[headerRowIdx, (int)Columns.ObjectName].Formula == "Object Name" && 
				sheet.Cells[headerRowIdx, (int)Columns.PropertyName].Formula == "Property Name" && 
				sheet.Cells[headerRowIdx, (int)Columns.NativeLanguage].Formula == "English" && 
				sheet.Cells[headerRowIdx, (int)Columns.Area].Formula == "Area Type";
		}

		/// <summary>
		/// Writes the hidden language row and the header row, moving firstRowIndex past both so
		/// data starts at row 2. The English and Area columns are hidden but are still read on
		/// import.
		/// </summary>
		private static void GenerateHeader(ref int firstRowIndex, IWorksheet sheet, string toLangDisplay, string toLang,
			string fromLangDisplay)
		{
			IRange cell = sheet.Cells[firstRowIndex++, 0];
			cell.Formula = toLang;
			cell.EntireRow.Hidden = true;
			// The first sheet is named after the target language, and later sheets get a number
			// from their index: with display name X, index 2 gives 'X-3'.
			sheet.Name = sheet.Index == 0 ? toLangDisplay : string.Format("{0}-{1}", toLangDisplay, sheet.Index + 1);
			sheet.Cells[firstRowIndex, (int) Columns.ObjectType].Formula = "Object Type";
			sheet.Cells[firstRowIndex, (int) Columns.ObjectName].Formula = "Object Name";
			sheet.Cells[firstRowIndex, (int) Columns.PropertyName].Formula = "Property Name";
			sheet.Cells[firstRowIndex, (int) Columns.NativeLanguage].Formula = "English";
			sheet.Cells[firstRowIndex, (int) Columns.FromLanguage].Formula = fromLangDisplay;
			sheet.Cells[firstRowIndex, (int) Columns.FromLanguage].AddComment(
				S._S(
					"This is read only column. English version of the word should match one in database, otherwise the translation will be skipped."));

			sheet.Cells[firstRowIndex, (int)Columns.Translation].Formula = toLangDisplay;
            sheet.Cells[firstRowIndex, (int) Columns.Area].Formula = "Area Type";
			firstRowIndex++; //Skip the headers
			// Whole columns are hidden through row 0, so the English and Area cells stay in the
			// file for import while users see only the columns meant for them.
			sheet.Cells[0, (int) Columns.NativeLanguage].EntireColumn.Hidden = true;
			sheet.Cells[0, (int) Columns.Area].EntireColumn.Hidden = true;
		}

        /// <summary>
        /// Header for all-area exports: sheets are named 'Translations to X-n', and the from column
        /// is labelled as read-only English.
        /// </summary>
        private static void GenerateAllHeader(ref int firstRowIndex, IWorksheet sheet, string toLangDisplay, string toLang, int sheetNo)
        {
            var cell = sheet.Cells[firstRowIndex++, 0];
            cell.Formula = toLang;
            cell.EntireRow.Hidden = true;
			sheet.Name = string.Format("Translations to {0}-{1}", toLangDisplay, sheetNo);
			sheet.Cells[firstRowIndex, (int) Columns.ObjectType].Formula = "Object Type";
			sheet.Cells[firstRowIndex, (int) Columns.ObjectName].Formula = "Object Name";
			sheet.Cells[firstRowIndex, (int) Columns.PropertyName].Formula = "Property Name";
			sheet.Cells[firstRowIndex, (int) Columns.NativeLanguage].Formula = "English";
			sheet.Cells[firstRowIndex, (int) Columns.FromLanguage].Formula = "English (read only)";
			sheet.Cells[firstRowIndex, (int) Columns.Translation].Formula = toLangDisplay;
			sheet.Cells[firstRowIndex, (int) Columns.Area].Formula = "Area Type";
			firstRowIndex++; //Skip the headers
			sheet.Cells[0, (int) Columns.NativeLanguage].EntireColumn.Hidden = true;
			sheet.Cells[0, (int) Columns.Area].EntireColumn.Hidden = true;
        }

		/// <summary>
		/// Imports a per-area workbook. Every sheet needs a valid header and the same language
		/// code; otherwise an error message is returned, and rows already written from earlier
		/// sheets remain. Pick-list rows update their tables. Other rows only update existing
		/// entries whose area is known, and everything else counts as skipped.
		/// </summary>
		public static ImportResult ImportFromExcel(Stream ms, ISessionContext context)
		{
			IWorkbook workbook = Factory.GetWorkbookSet().Workbooks.OpenFromStream(ms);
            IWorksheet sheet = null;
			int rowIdx = 0;
            string languageToBeImported = null;
            string previousLanguage = null;
			var cacheList = new Dictionary<string, Type>();
			var result = new ImportResult();
            using (var conn = new Connection(context))
            {
                for (int i = 0; i < workbook.Sheets.Count; i++)
                {
	                sheet = workbook.Worksheets[i];
	                rowIdx = 0;
	                // Row 0 holds the language code written by GenerateHeader, and the
	                // post-increment moves on to the header row.
	                languageToBeImported = sheet.Cells[rowIdx++, (int)Columns.ObjectType].Formula; //Skipping the language code
                    if (!IsHeaderValid(sheet, rowIdx++) || string.IsNullOrEmpty(languageToBeImported)) //row with language code
                    {
                        result.ErrorMessage = S._S("Imported file has incorrect format.");
                        return result;
                    }
                    // Every sheet must carry the first sheet's language, compared ignoring case.
                    if (i != 0 && languageToBeImported.ToLower() != previousLanguage.ToLower())
                    {
                        result.ErrorMessage = S._S("Imported file has worksheets of different lanaguage.");
                        return result;
                    }
                    var objectType = sheet.Cells[rowIdx, (int)Columns.ObjectType].Formula;
                    var area = string.Empty;

                    while (!string.IsNullOrEmpty(objectType))
                    {
                        var objectName = sheet.Cells[rowIdx, (int) Columns.ObjectName].Formula;
                        area = sheet.Cells[rowIdx, (int) Columns.Area].Formula;
                        var propertyName = sheet.Cells[rowIdx, (int) Columns.PropertyName].Formula;
                        var english = sheet.Cells[rowIdx, (int) Columns.NativeLanguage].Formula;
                        var translation = sheet.Cells[rowIdx, 6].Formula;
                        // A pick-list row counts as updated when the update reports affected rows,
                        // and as skipped otherwise.
                        if (objectType == PICKLIST_ITEMS_OBJECT_TYPE)
                        {
                            if (UpdateTranslationForPickList(languageToBeImported, objectName, propertyName, english, translation,
                                                             context) > 0)
                                result.UpdatedCount++;
                            else
                                result.SkippedCount++;
                        }
                        else
                        {
                            InsertOrUpdateResult? insertOrUpdateResult;
                            // A row whose Area Type is not a key of areas is counted as skipped
                            // without touching the database.
                            if (areas.ContainsKey(area))
                                insertOrUpdateResult = Update(languageToBeImported, objectType, objectName, propertyName, english,
                                                              translation, conn);
                            else
                                insertOrUpdateResult = InsertOrUpdateResult.Nothing;

                            // A null result from Update means no matching row, which counts as
                            // skipped.
                            if (insertOrUpdateResult != null)
                            {
                                switch (insertOrUpdateResult.GetValueOrDefault())
                                {
                                    case InsertOrUpdateResult.Nothing:
                                        result.SkippedCount++;
                                        break;
                                    case InsertOrUpdateResult.Insert:
                                        result.InsertedCount++;
                                        break;
                                    case InsertOrUpdateResult.Update:
                                        result.UpdatedCount++;
                                        break;
                                }
                            }
                            else
                                result.SkippedCount++;
                        }
                        // Moves to the next row. An empty Object Type cell ends the sheet, so a
                        // blank row in the middle cuts off every row below it.
                        objectType = sheet.Cells[++rowIdx, 0].Formula;
                        if (!cacheList.ContainsKey(objectName) && areas.ContainsKey(area))
                            cacheList.Add(objectName, areas[area]);
                    }
                    previousLanguage = languageToBeImported;
				}
				// Runs once, after all sheets. The language passed is that of the last sheet,
				// which the check above made equal to every other sheet.
				foreach (var entry in cacheList)
				{
					var type = entry.Value;
					var id = entry.Key;
					CleanupCacheEntry(context, languageToBeImported, type, id);
				}
            }
			return result;
		}

        /// <summary>
        /// Imports an all-area workbook. Unlike ImportFromExcel, rows that are not pick-list rows
        /// go through InsertOrUpdate, so missing rows are inserted and the Area column is ignored.
        /// </summary>
        public static ImportResult ImportAllFromExcel(Stream ms, ISessionContext context)
        {
            IWorkbook workbook = Factory.GetWorkbookSet().Workbooks.OpenFromStream(ms);
            IWorksheet sheet = null;
            var result = new ImportResult();

            string language = null;
            string previousLanguage = null;
            var sheetCount = workbook.Sheets.Count;
            using (var conn = new Connection(context))
            {
                for (int i = 0; i < sheetCount; i++)
                {
	                sheet = workbook.Worksheets[i];
                    var rowIdx = 0;
                    language = sheet.Cells[rowIdx++, (int)Columns.ObjectType].Formula; //Skipping the language code
                    if (!IsHeaderValid(sheet, rowIdx++) || string.IsNullOrEmpty(language)) //row with language code
                    {
                        result.ErrorMessage = S._S("Imported file has incorrect format in worksheet {0}.", i + 1);
                        return result;
                    }
                    // Compared ignoring case. A mismatch returns a message after earlier sheets
                    // have already been written.
                    if (i != 0 && previousLanguage.ToLower() != language.ToLower())
                    {
                        result.ErrorMessage = S._S("Imported file has worksheets of different lanaguage.");
                        return result;
                    }
                    var objectType = sheet.Cells[rowIdx, (int)Columns.ObjectType].Formula;
                    
                    while (!string.IsNullOrEmpty(objectType))
                    {
                        var objectName = sheet.Cells[rowIdx, (int)Columns.ObjectName].Formula;
                        var propertyName = sheet.Cells[rowIdx, (int)Columns.PropertyName].Formula;
                        var english = sheet.Cells[rowIdx, (int)Columns.NativeLanguage].Formula;
                        var translation = sheet.Cells[rowIdx, (int)Columns.Translation].Formula;
                        if (objectType == PICKLIST_ITEMS_OBJECT_TYPE)
                        {
                            if (UpdateTranslationForPickList(language, objectName, propertyName, english, translation, context) > 0)
                                result.UpdatedCount++;
                            else
                                result.SkippedCount++;
                        }
                        else
                        {
                            // InsertOrUpdate throws on an empty key cell, which ends the whole
                            // import with an exception instead of a skipped count.
                            var insertOrUpdateResult = (InsertOrUpdate(language, objectType, objectName, propertyName, english, translation, conn));
                            switch (insertOrUpdateResult)
                            {
                                case InsertOrUpdateResult.Nothing:
                                    result.SkippedCount++;
                                    break;
                                case InsertOrUpdateResult.Insert:
                                    result.InsertedCount++;
                                    break;
                                case InsertOrUpdateResult.Update:
                                    result.UpdatedCount++;
                                    break;
                            }
                        }
                        // An empty Object Type cell in column 0 ends the sheet.
                        objectType = sheet.Cells[++rowIdx, 0].Formula;
                    }
                    previousLanguage = language;
                }
            }
            // Resets every cached item of the application, not single entries.
            HeatCacheController.Cache.ResetCache(new[] { new HeatCacheResetRule(context.ApplicationID()) });
            return result;
        }

        /// <summary>
        /// Registers a property's English text for translation. Each row is written with no
        /// translation, and an existing row takes InsertOrUpdate's update path with the English
        /// text as original.
        /// </summary>
        public static void AddPropertyTranslation(PropertySpecifier value, string packageId, ISessionContext context)
        {
            using (var conn = new Connection(context))
            {
                var languagePackIds = new List<string>();

                // A null or empty pack means every supported non-default pack, after the
                // right-to-left filter.
                if (string.IsNullOrEmpty(packageId))
                {
                    languagePackIds = GetSupportedLanguagePackIds(conn, context.ApplicationID());
                }
                else
                {
                    languagePackIds.Add(packageId);
                }
                    
                foreach (var lp in languagePackIds)
                {
                    InsertOrUpdate(lp, value.ObjectType, value.ObjectName, value.PropertyName, value.English, null, conn);
                }
            }
        }

		/// <summary>
		/// Reads the self-service flag from the current HTTP request.
		/// </summary>
		public static bool IsSelfService()
		{
			var request = new CurrentRequest(Context.ContextConverter.Convert(HttpContext.Current).Request);
			return request.SelfServiceRole;
		}

        /// <summary>
        /// Returns the field keys of the table whose fields are marked localizable, in the order of
        /// the table's fields.
        /// </summary>
        public static List<string> FindLocalizableFieldsByTable(string tableRef, ISessionContext context)
        {
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            var localizableColumns = new List<string>();

            foreach (var f in tableMeta.Fields)
                if (f.Value.IsLocalizable)
                    localizableColumns.Add(f.Key);

            return localizableColumns;
        }

        /// <summary>
        /// Collects pick-list translations for every business object flagged as a pure validation
        /// object, translating from en-US, and turns them into grid rows.
        /// </summary>
        public static List<StringsGridRow> GetAllPickListLocalizedStrings(string cultureCode, ISessionContext sessionContext, bool delta, ExportSinceModel exportSinceModel, bool isExportSince)
        {
			var pickListTables =
                AppDesignCtrl.GetBriefBusinessObjects(sessionContext).Where(x => x.pureValidationObject).Select(x => x.id).ToList();

			var allData = GetPickListLocalizedStrings(cultureCode, "en-US", pickListTables, sessionContext, delta, exportSinceModel, isExportSince, "All");
            return allData.Select(x => x.ToStringsGridRow).ToList();                        
        }

        /// <summary>
        /// Same selection of pick-list tables, returned as records instead of grid rows.
        /// </summary>
        public static List<Records> GetAllPickListLocalizedRecords(string cultureCode,
            ISessionContext sessionContext, bool delta, ExportSinceModel exportSinceModel, bool isExportSince)
        {
            var pickListTables =
                AppDesignCtrl.GetBriefBusinessObjects(sessionContext).Where(x => x.pureValidationObject).Select(x => x.id).ToList();

            return GetPickListLocalizedRecords(cultureCode, "en-US", pickListTables, sessionContext,
                                              delta, exportSinceModel, isExportSince, "All");
        }

        /// <summary>
        /// Checks the three keys a pick-list import row needs. Item1 is true when any of them is
        /// missing and Item2 lists the missing ones; example: an empty culture and an empty
        /// property name give (true, 'Culture, Property Name').
        /// </summary>
        public static Tuple<bool, string> ValidateImportData(string culture, string objectName,
                                                                        string propertyName)
        {
            string importError = "";
            int i = 0;
            if (string.IsNullOrEmpty(culture))
            {
                importError = "Culture";
                i++;
            }
            
            if (string.IsNullOrEmpty(objectName))
            {
                importError += (i > 0 ? ", " : "") + "Object Name";
                i++;
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                importError += (i > 0 ? ", " : "") + "Property Name";
                i++;
            }

            return Tuple.Create(i > 0, importError);
        }

        /// <summary>
        /// Probes a table by selecting its display column and its localized column. Returns true
        /// only when the query yields at least one row. Any exception, such as a missing table or
        /// column, is logged and gives false.
        /// </summary>
        public static bool IsPickListTableAndColumnExists(string tableName, string columnName, string localizedColumnName, IConnection conn, ISessionContext context)
        {
            try
            {
                var selectQuery = new Query { Connection = conn };
                selectQuery.AddTable(tableName);
                selectQuery.AddField(columnName);
                selectQuery.AddField(localizedColumnName);

                return selectQuery.Any();
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.UNKNOWN, LoggingContext.FromSessionContext(context), ex, S._S("Table or Column is invalid : {0}.", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Pick-list version of the business-object area types. Only the fields area is handled,
        /// listing fields that are localizable and not hidden; an unknown table throws.
        /// </summary>
        public static void GetValidationBusinessAreaTypes(string targetName, ISessionContext context, string area, string objectType, List<string[]> data)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(targetName, context);
            if (table == null)
                throw new Exception(S._S("Business Object or Role with name '{0}' was not found", targetName));

            switch (area)
            {
                case "fields":
                    //Fields have only 'all' area type
                    foreach (var f in table.Fields)
                    {
                        IFieldMetaData fm = f.Value;
                        if (fm.HideFromUI || !fm.IsLocalizable)
                            continue;
                        data.Add(new[]
		         	{
						fm.FieldName,
		         		!string.IsNullOrEmpty(fm.DesignerName) ? fm.DesignerName : fm.FieldName
		         	});
                    }
                    break;
            }
        }

        /// <summary>
        /// Exports records for the in-line editor with the same paging as ExportToExcel, plus a
        /// status column headed TranslationStatus.
        /// </summary>
        public static IWorkbook ConvertDataToExcelFormat(List<Records> rows, string toLanguage, string toLangDisplay, ISessionContext sessionContext, string requestType="")
        {
            IWorkbook workbook = Factory.GetWorkbook();
            var iter = 0;
            var sheetCounter = 1;
            IWorksheet sheet = null;            
            var isNewSheet = false;

            do
            {
                sheet = workbook.Worksheets["Sheet" + sheetCounter.ToString()];
                int rowIdx = 0;

                GenerateAllHeader(ref rowIdx, sheet, toLangDisplay, toLanguage, sheetCounter, Columns.TranslationStatus.ToString());
                for (; rowIdx < maxRowCountinXls && iter < rows.Count; rowIdx++, iter++)
                {
                    sheet.Cells[rowIdx, (int)Columns.ObjectType].Formula = rows[iter].objectType;
                    sheet.Cells[rowIdx, (int)Columns.ObjectName].Formula = rows[iter].objectName;
                    sheet.Cells[rowIdx, (int)Columns.PropertyName].Formula = rows[iter].propertyName;
                    sheet.Cells[rowIdx, (int)Columns.NativeLanguage].Formula = rows[iter].nativeLanguage ?? string.Empty;
                    sheet.Cells[rowIdx, (int)Columns.FromLanguage].Formula = rows[iter].from ?? string.Empty;
                    sheet.Cells[rowIdx, (int)Columns.Translation].Formula = rows[iter].translation ?? string.Empty;
                    // For saveandpublish, Modified rows are exported as Published and all other
                    // rows get a blank status. Otherwise the stored status is copied as is.
                    if (requestType == "saveandpublish")
                    {
                        sheet.Cells[rowIdx, (int)Columns.TranslationStatus].Formula = rows[iter].translationStatus == "Modified" ? "Published" : string.Empty;
                    }
                    else
                    {
                        sheet.Cells[rowIdx, (int)Columns.TranslationStatus].Formula = rows[iter].translationStatus ?? string.Empty;
                    }
                }

                if (rows.Count > (sheetCounter * (maxRowCountinXls - 2)))
                {
                    sheetCounter++;
                    workbook.Worksheets.Add();
                    isNewSheet = true;
                }
                else
                    isNewSheet = false;

            } while (isNewSheet);

            return workbook;
        }

        /// <summary>
        /// Reads a workbook back into records without writing to the database. Format and language
        /// checks throw instead of returning a message. languageCode ends up as the code of the
        /// last sheet, which the check forces to match the others ignoring case.
        /// </summary>
        public static DataGridRecordsData GetJSONDataFromExcel(Stream ms, ISessionContext context)
        {
            var dataGridRecords = new DataGridRecordsData();
            var recordsList = new List<Records>();
            IWorkbook workbook = Factory.GetWorkbookSet().Workbooks.OpenFromStream(ms);
            IWorksheet sheet = null;

            string languageToBeImported = null;
            string previousLanguage = null;
            using (new Connection(context))
            {
                for (int i = 0; i < workbook.Sheets.Count; i++)
                {
                    sheet = workbook.Worksheets[i];
                    var rowIdx = 0;
                    languageToBeImported = sheet.Cells[rowIdx++, (int)Columns.ObjectType].Formula; //Skipping the language code
                    dataGridRecords.languageCode = languageToBeImported;
                    if (!IsHeaderValid(sheet, rowIdx++) || string.IsNullOrEmpty(languageToBeImported)) //row with language code
                    {
                        throw new Exception(S._S("Imported file has incorrect format in worksheet {0}.", i + 1));
                    }
                    if (i != 0 && previousLanguage.ToLower() != languageToBeImported.ToLower())
                    {
                        throw new Exception(S._S("Imported file has worksheets of different lanaguage."));
                    }
                    var objectType = sheet.Cells[rowIdx, (int)Columns.ObjectType].Formula;
                    while (!string.IsNullOrEmpty(objectType))
                    {
                        var record = new Records();
                        record.objectType = objectType;
                        record.propertyName = sheet.Cells[rowIdx, (int)Columns.PropertyName].Formula;
                        record.translation = sheet.Cells[rowIdx, (int)Columns.Translation].Formula;
                        record.objectName = sheet.Cells[rowIdx, (int)Columns.ObjectName].Formula;
                        record.area = sheet.Cells[rowIdx, (int)Columns.Area].Formula;
                        record.from = sheet.Cells[rowIdx, (int)Columns.FromLanguage].Formula;
                        record.nativeLanguage = sheet.Cells[rowIdx, (int)Columns.NativeLanguage].Formula;
                        // A blank status cell is read as Draft.
                        record.translationStatus = string.IsNullOrEmpty(sheet.Cells[rowIdx, (int)Columns.TranslationStatus].Formula) ? "Draft" : sheet.Cells[rowIdx, (int)Columns.TranslationStatus].Formula;
                        recordsList.Add(record);
                        objectType = sheet.Cells[++rowIdx, (int)Columns.ObjectType].Formula;
                    }
                    previousLanguage = languageToBeImported;
                }
            }
            dataGridRecords.updatedLangFileData = recordsList;
            return dataGridRecords;
        }

        /// <summary>
        /// Header with a status column: same layout as GenerateAllHeader, with the status label in
        /// column 7.
        /// </summary>
        private static void GenerateAllHeader(ref int firstRowIndex, IWorksheet sheet, string toLangDisplay, string toLang, int sheetNo,string translationStatus)
        {
            var cell = sheet.Cells[firstRowIndex++, 0];
            cell.Formula = toLang;
            cell.EntireRow.Hidden = true;
            sheet.Name = string.Format("Translations to {0}-{1}", toLangDisplay, sheetNo);
            sheet.Cells[firstRowIndex, (int)Columns.ObjectType].Formula = "Object Type";
            sheet.Cells[firstRowIndex, (int)Columns.ObjectName].Formula = "Object Name";
            sheet.Cells[firstRowIndex, (int)Columns.PropertyName].Formula = "Property Name";
            sheet.Cells[firstRowIndex, (int)Columns.NativeLanguage].Formula = "English";
            sheet.Cells[firstRowIndex, (int)Columns.FromLanguage].Formula = "English (read only)";
            sheet.Cells[firstRowIndex, (int)Columns.Translation].Formula = toLangDisplay;
            sheet.Cells[firstRowIndex, (int)Columns.Area].Formula = "Area Type";
            sheet.Cells[firstRowIndex, (int)Columns.TranslationStatus].Formula = translationStatus;
            firstRowIndex++; //Skip the headers
            sheet.Cells[0, (int)Columns.NativeLanguage].EntireColumn.Hidden = true;
            sheet.Cells[0, (int)Columns.Area].EntireColumn.Hidden = true;
        }

		/// <summary>
		/// Header with a status column for per-area exports. Unlike the other GenerateHeader, it
		/// names every sheet after the target language without a number.
		/// </summary>
		private static void GenerateHeader(ref int firstRowIndex, IWorksheet sheet, string toLangDisplay, string toLang, string fromLangDisplay, string translationStatus)
		{
			IRange cell = sheet.Cells[firstRowIndex++, 0];
			cell.Formula = toLang;
			cell.EntireRow.Hidden = true;
			sheet.Name = toLangDisplay;
			sheet.Cells[firstRowIndex, (int)Columns.ObjectType].Formula = "Object Type";
			sheet.Cells[firstRowIndex, (int)Columns.ObjectName].Formula = "Object Name";
			sheet.Cells[firstRowIndex, (int)Columns.PropertyName].Formula = "Property Name";
			sheet.Cells[firstRowIndex, (int)Columns.NativeLanguage].Formula = "English";
			sheet.Cells[firstRowIndex, (int)Columns.FromLanguage].Formula = fromLangDisplay;
			sheet.Cells[firstRowIndex, (int)Columns.FromLanguage].AddComment(
				S._S(
					"This is read only column. English version of the word should match one in database, otherwise the translation will be skipped."));

			sheet.Cells[firstRowIndex, (int)Columns.Translation].Formula = toLangDisplay;
			sheet.Cells[firstRowIndex, (int)Columns.Area].Formula = "Area Type";
			sheet.Cells[firstRowIndex, (int)Columns.TranslationStatus].Formula = translationStatus;
			firstRowIndex++; //Skip the headers
			sheet.Cells[0, (int)Columns.NativeLanguage].EntireColumn.Hidden = true;
			sheet.Cells[0, (int)Columns.Area].EntireColumn.Hidden = true;
		}

        /// <summary>
        /// Applies edited records for one language, using each record's from text as the English
        /// original. Pick-list rows update their tables. Other rows go through InsertOrUpdate,
        /// which throws on a missing key and so stops the remaining records.
        /// </summary>
        public static ImportResult UpdateTranslationsFromInLineEditor(List<Records> toBeUpdatedRecords, string languageCode, ISessionContext context)
        {
            var result = new ImportResult();
            using (var conn = new Connection(context))
            {
                foreach (var row in toBeUpdatedRecords)
                {
                    var objectType = row.objectType;
                    var objectName = row.objectName;
                    var propertyName = row.propertyName;
                    var english = row.from;
                    var translation = row.translation;
                    if (objectType == PICKLIST_ITEMS_OBJECT_TYPE)
                    {
                        if (UpdateTranslationForPickList(languageCode, objectName, propertyName, english, translation, context) > 0)
                            result.UpdatedCount++;
                        else
                            result.SkippedCount++;
                    }
                    else
                    {
                        InsertOrUpdateResult? insertOrUpdateResult;
                        insertOrUpdateResult = InsertOrUpdate(languageCode, objectType, objectName, propertyName, english, translation, conn);
                        if (insertOrUpdateResult != null)
                        {
                            switch (insertOrUpdateResult.GetValueOrDefault())
                            {
                                case InsertOrUpdateResult.Nothing:
                                    result.SkippedCount++;
                                    break;
                                case InsertOrUpdateResult.Insert:
                                    result.InsertedCount++;
                                    break;
                                case InsertOrUpdateResult.Update:
                                    result.UpdatedCount++;
                                    break;
                            }
                        }
                        else
                            result.SkippedCount++;
                    }
                }
            }
			// Resets the whole tenant cache, as ImportAllFromExcel does.
			HeatCacheController.Cache.ResetCache(new[] { new HeatCacheResetRule(context.ApplicationID()) });
			return result;
        }

        /// <summary>
        /// Builds the full translation list for a language and turns each grid row into a Published
        /// record, using the display name as the property. Errors are logged and thrown again.
        /// </summary>
        public static List<Records> GetAllTranslations(string languageCode, ISessionContext sessionContext)
        {
            var fullData = new List<StringsGridRow>();
            var records = new List<Records>();

            try
            {
                using (new Connection(sessionContext))
                {
                    fullData = StringCollector.GetAllStringsGridData(languageCode, sessionContext, false);

                    if(DataLayer.Features.FeatureFactory.Instance.NewService(sessionContext).AllFeatures().Where(flag => flag.Key == "PickListExportImport").Any())
                    {
                        // An absent PickListExportImport flag skips the pick-list data. A flag
                        // that is present counts as on for any state other than Disabled.
                        if(DataLayer.Features.FeatureFactory.Instance.NewService(sessionContext).AllFeatures().Where(flag => flag.Key == "PickListExportImport").Select(m => (int)m.State).FirstOrDefault() != (int)DataLayer.Features.FeatureState.Disabled)
                        {
                        var pickListData = GetAllPickListLocalizedStrings(languageCode, sessionContext, false, null, false);
                            fullData.AddRange(pickListData);
                        }
                     }

                    foreach (var sourceData in fullData)
                    {
                        records.Add(new Records(sourceData.objectType, sourceData.targetName, sourceData.propertyDisplayName,
                                                sourceData.from, sourceData.to, string.Empty, "Published"));
                    }
                    return records;
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.USER_INTERFACE, LoggingContext.FromSessionContext(sessionContext), ex);
                throw;
            }
        }
        public static List<Records> GetSBOStringsData(string toLanguage,
            ISessionContext context, bool delta, string[] selectedBO, string[] selectedOT)
        {
            return GetSpecificBusinessObjectStrings(context, selectedBO, selectedOT, toLanguage);
        }
		/// <summary>
		/// Record version of ReadAllStringsGridRow. The first record for each culture, type, name
		/// and property wins, with the English text as from and the last-modified user and time
		/// read from fixed t1 columns.
		/// </summary>
		private static void ReadAllStringsRecordRow(Dictionary<string, Records> data, Record r, string @from, string to, string createdBy, string createdDateTime, string modifiedBy, string lastModifiedDateTime, ISessionContext context)
		{
			var objectType = r.tf["t1.ObjectType"].FetchString();
			var propertyName = r.tf["t1.PropertyName"].FetchString();
			var objectName = r.tf["t1.ObjectName"].FetchString();

			var key = r.tf["t1.Culture"].FetchString() + objectType + objectName + propertyName;

			if (!data.ContainsKey(key))
			{
				var value = new Records 
				{
					objectType = objectType,
					objectName = objectName,
					propertyName = propertyName,
					from = r.tf["t1.InEnglish"].GetString().Trim(),
					translation = r.tf[to].GetString().Trim(),
					lastModifiedBy = r.tf["t1.ModifiedBy"].GetString(),
					lastModifiedOn = r.tf["t1.LastModifiedDateTime"].GetString()
				};
				data.Add(key, value);
			}
		}

		/// <summary>
		/// Orders tables so composite contracts come before every other object type, then by
		/// TableRef ignoring case. SyncLocalizedFields uses it to sequence the sync.
		/// </summary>
		private class CompositeContractFirstComparer : IComparer<ITableMetaData>
		{
			/// <summary>
			/// The comparer holds no state, so one shared instance serves every sort, and the
			/// private constructor keeps it the only instance.
			/// </summary>
			public static readonly CompositeContractFirstComparer Instance = new CompositeContractFirstComparer();

			private CompositeContractFirstComparer()
			{
			}

			public int Compare(ITableMetaData x, ITableMetaData y)
			{
				// Only differing object types can decide the order here. Two tables of the same
				// type fall through to the TableRef comparison.
				if (x.ObjectType != y.ObjectType)
				{
					if (x.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeContract)
						return -1;
					if (y.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeContract)
						return 1;
				}
				return string.Compare(x.TableRef, y.TableRef, StringComparison.OrdinalIgnoreCase);
			}
		}
    }
}
