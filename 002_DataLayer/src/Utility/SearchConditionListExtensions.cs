/*
 * Extension form of DataLayerUtility.GetTranslatedQueryDefinitionV2 that returns the translated
 * list of search conditions.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Utility
{
	public static class SearchConditionListExtensions
	{
		public static List<SearchCondition> GetTranslatedQueryDefinitionV2(this List<SearchCondition> conditions, ISessionContext sessionContext, IConnection connection)
		{
			return DataLayerUtility.GetTranslatedQueryDefinitionV2(conditions, sessionContext, connection);
		}
	}
}
