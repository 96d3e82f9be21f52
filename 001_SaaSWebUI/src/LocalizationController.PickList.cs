/*
 * Shorter pick-list export overloads that forward to the five-argument overloads, passing null and
 * false as the last two arguments and keeping culture, session context and delta as given.
 */
using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI
{
	public static partial class LocalizationController
	{
		public static List<StringsGridRow> GetAllPickListLocalizedStrings(string cultureCode, ISessionContext sessionContext, bool delta)
		{
			return GetAllPickListLocalizedStrings(cultureCode, sessionContext, delta, null, false);
		}

		public static List<Records> GetAllPickListLocalizedRecords(string cultureCode, ISessionContext sessionContext, bool delta)
		{
			return GetAllPickListLocalizedRecords(cultureCode, sessionContext, delta, null, false);
		}
	}
}
