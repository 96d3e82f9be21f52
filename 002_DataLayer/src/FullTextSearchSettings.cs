/*
 * Decides whether full-text relevance ranking is on from an optional global constant: a missing
 * constant means on, and otherwise its value must parse as a boolean true.
 */
namespace DataLayer
{
    public static class FullTextSearchSettings
    {
        public const string RELEVANCE_RANKING_SETTING_NAME = "FullTextSearchRelevanceRanking";

        public static bool IsRelevanceRankingFeatureEnabled(ISessionContext context)
        {
            bool isRelevanceRankingFeatureEnabled = true;
            GlobalConstant globalRelevanceRankingSetting = GlobalConstants.getGlobalConstantByName(RELEVANCE_RANKING_SETTING_NAME, context, false);
            if (globalRelevanceRankingSetting != null)
            {
                // A failed parse sets the flag to false, so an unreadable value such as "yes"
                // turns the feature off.
                bool.TryParse(globalRelevanceRankingSetting.Value, out isRelevanceRankingFeatureEnabled);
            }

            return isRelevanceRankingFeatureEnabled;
        }
    }
}
