using System.Collections.Generic;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IObjectMatchingHelper
    {
        /// <summary>
        /// Gets the universal search definition for the user
        /// </summary>
        HEAT.ObjectMatching.Models.ObjectMatching GetUniversalSearch(ISessionContext context, bool isKnowledgeLicensed);

        /// <summary>
        /// Searches the given sources with the given conditions
        /// </summary>
        ObjectMatchingController.SearchObjectsResult SearchObjects(List<SearchSource> sources, List<SearchCondition> searchQuery, int RowBegin, int NumberOfRows, ISessionContext context);
    }
}
