/*
 * Thin wrapper that hands universal-search requests to the static ObjectMatchingController and
 * exposes them through IObjectMatchingHelper, so FullTextSearchHelper can be given a different
 * implementation. GetUniversalSearch fetches the search definition, whose sources are later passed
 * to SearchObjects. Each method logs any exception under its own error code and returns null, so
 * callers must check for null before using the result.
 */
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.Context;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using DataLayer;
using System.Web;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class ObjectMatchingHelper : IObjectMatchingHelper
    {
        /// <summary>
        /// One logger per helper instance, shared by both methods.
        /// </summary>
        private LogAccess _logger = new LogAccess();
        /// <summary>
        /// Gets and returns the object match definition.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="isKnowledgeLicensed"></param>
        /// <returns>ObjectMatching</returns>
        public ObjectMatching GetUniversalSearch(ISessionContext context, bool isKnowledgeLicensed)
        {
            try
            {
                ObjectMatching objMatch = ObjectMatchingController.GetUniversalSearch(context, true);
                return objMatch;
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05100", SubSystemID.OBJECTS, new LoggingContext(context.ApplicationID()), ex, "ObjectMatchingHelper - Exception found at GetUniversalSearch");
            }

            // Null here makes FullTextSearchHelper.Search throw when it reads SearchSources; that
            // error is then caught and logged there.
            return null;
        }

        /// <summary>
        /// Pass the details to the Search objects controller.
        /// </summary>
        /// <param name="sources"></param>
        /// <param name="searchQuery"></param>
        /// <param name="RowBegin"></param>
        /// <param name="NumberOfRows"></param>
        /// <param name="context"></param>
        /// <returns>SearchObjectsResult</returns>
        public HEAT.ObjectMatching.Controllers.ObjectMatchingController.SearchObjectsResult SearchObjects(List<SearchSource> sources, List<SearchCondition> searchQuery, int RowBegin, int NumberOfRows, ISessionContext context)
        {
            try
            {                                                                  
                // Runs on every search call, before the controller is invoked.
                ContextConverter.Convert(HttpContext.Current);
                HEAT.ObjectMatching.Controllers.ObjectMatchingController.SearchObjectsResult searchObjects = ObjectMatchingController.SearchObjects(sources, searchQuery, RowBegin, NumberOfRows, context);
                return searchObjects;
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05101", SubSystemID.OBJECTS, new LoggingContext(context.ApplicationID()), ex, "ObjectMatchingHelper - Exception found at SearchObjects");
            }
            // Null after a logged exception; FullTextSearchHelper.Search passes this straight back
            // to its caller.
            return null;
        }
    }
}
