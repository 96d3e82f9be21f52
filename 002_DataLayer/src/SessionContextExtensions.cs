/*
 * Extension methods on ISessionContext that forward to the change logger, the full-text search
 * settings and the localization helpers, plus one that opens a connection.
 */
using System.Collections.Generic;
using DataLayer.Localization;

namespace DataLayer
{
	public static class SessionContextExtensions
	{
		public static SourceInfo GetSourceInfoFromSessionContext(this ISessionContext sessionContext)
		{
			return ChangeLogger.GetSourceInfoFromSessionContext(sessionContext);
		}

		public static bool IsRelevanceRankingFeatureEnabled(this ISessionContext sessionContext)
		{
			return FullTextSearchSettings.IsRelevanceRankingFeatureEnabled(sessionContext);
		}

		public static List<string> GetSupportedLanguagePacks(this ISessionContext sessionContext, IConnection connection)
		{
			return LocalizationUtils.GetSupportedLanguagePacks(sessionContext, connection);
		}

		/// <summary>
		/// Each call creates a new Connection, which the caller owns and must dispose.
		/// </summary>
		public static IConnection GetConnection(this ISessionContext sessionContext)
		{
			return new Connection(sessionContext);
		}
	}
}
