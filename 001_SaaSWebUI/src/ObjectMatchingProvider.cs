/*
 * Resolves a named object-matching definition for the session and runs its searches, returning
 * results keyed by search source name. GetMetadata loads one definition and localizes its buttons,
 * filters and search sources. SearchAllObjectMatching loads the same definition and indexes the
 * caller's parameters by source. For each selected source it then runs either a grouped search
 * over the source's child sources or a single search with a chosen filter list. Both methods read
 * the session context through the injected session service on each call, so the provider keeps no
 * per-search state.
 */
using HEAT.ObjectMatching;
using HEAT.ObjectMatching.Localization;
using HEAT.ObjectMatching.Models;
using SaaS.WebUI.localization.src;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.WebUI;
using SaaS.WebUI.Search;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI
{
    public class ObjectMatchingProvider : IObjectMatchingProvider
    {
        /// <summary>
        /// Read through SessionContext on every access rather than cached in a field.
        /// </summary>
        private readonly ISimpleSessionService sessionService;

        public ObjectMatchingProvider(ISimpleSessionService sessionService)
        {
            this.sessionService = sessionService;
        }

        protected ISessionContext SessionContext
        {
            get
            {
                return this.sessionService.SessionContext;
            }
        }

        public Dictionary<string, IObjectMatching> GetMetadata(List<string> objectMatchingNames)
        {
            // Only the first name is used and any others are ignored; an empty list throws from
            // the indexer.
            string objectMatchingName = objectMatchingNames[0];
            var om = ObjectMatchingController.GetObjectMatchingByName(objectMatchingName, SessionContext, ObjectMatchingChangeLoggerHelper.UpdateObjectMatching, ObjectMatchingLocalizationHelper.Instance);
            // A missing definition is not an error: localization is skipped and the name maps to
            // null in the returned dictionary.
            if (om != null)
            {
                ObjectMatchingController.LocalizeButtonsAndFilters(om, SessionContext, ObjectMatchingLocalizationHelper.Instance);
                ObjectMatchingController.LocalizeSearchSources(om, SessionContext);
            }            
            return new Dictionary<string, IObjectMatching>() { { objectMatchingName, om } };
        }

        public Dictionary<string, object> SearchAllObjectMatching(string objectMatchingName, string searchText, List<ObjectMatchingSourceParam> parameters, string objectRecId, string objectType)
        {
            HEAT.ObjectMatching.Models.ObjectMatching om = ObjectMatchingController.GetObjectMatchingByName(objectMatchingName, SessionContext, ObjectMatchingChangeLoggerHelper.UpdateObjectMatching, ObjectMatchingLocalizationHelper.Instance);
            // An unknown name yields an empty result instead of throwing.
            if (om == null)
            {
                return new Dictionary<string, object>();
            }
            // Parameters are indexed by source name, and Add throws if two parameters name the
            // same source, so each source has at most one parameter.
            var paramConfigBySource = new Dictionary<string, ObjectMatchingSourceParam>();
            foreach (var param in parameters)
            {
                paramConfigBySource.Add(param.SourceName, param);
            }
            var result = new Dictionary<string, object>();
            foreach(var source in om.SearchSources)
            {
                // With no parameters every source is searched; otherwise only the sources a
                // parameter names are searched, e.g. parameters for source B alone search only B.
                if (paramConfigBySource.Count == 0 || paramConfigBySource.ContainsKey(source.SourceName))
                {
                    // Pages are zero-based here: a source without a parameter, or with a Page of 0
                    // or less, runs page 0.
                    int page = 0;
                    if (paramConfigBySource.ContainsKey(source.SourceName) && paramConfigBySource[source.SourceName].Page > 0)
                    {
                        page = paramConfigBySource[source.SourceName].Page;
                    }
                    //Child objects search
                    if (source.ChildObjectsSources != null && source.ChildObjectsSources.Count > 0)
                    {
                        // A source with child sources runs one grouped search across them with the
                        // same text, page and match limit; no filter list is built on this path.
                        var objMatchingResult = ObjectMatchingController.SearchGroupObjectMatchings(source.ChildObjectsSources, searchText, om.MatchesPerSearchArea, page, objectRecId, objectType, null, SessionContext);
                        result.Add(source.SourceName, objMatchingResult);
                    }
                    else
                    {
                        List<ObjectMatchingFilter> runFilters = new List<ObjectMatchingFilter>();
                        List<string> paramFilterNames = new List<string>();
                        // At most one parameter can match here, since duplicate source names
                        // already failed the dictionary Add above.
                        foreach (var param in parameters)
                        {
                            if (param.SourceName == source.SourceName)
                            {
                                paramFilterNames = param.FilterName;
                            }
                        }
                        // If no SearchFilter Name specified, set RunByDefault
                        if (paramFilterNames.Count == 0)
                        {
                            // Normal OM no need to specify Search Name
                            if(parameters.Count == 0)
                            {
                                // A plain search with no parameters uses the first filter marked
                                // RunByDefault, or no filter if none is marked; when parameters
                                // exist but give this source no filter names, runFilters stays
                                // empty.
                                foreach (var f in source.FilterConfig)
                                {
                                    if(f.RunByDefault)
                                    {
                                        runFilters.Add(f);
                                        // only one RUNBYDEFAULT filter to add
                                        break;
                                    }
                                }
                            }
                            // Lookup OM, no need to add filterName
                        }
                        // If specified SearchFilter Name, add to runFilters
                        else
                        {
                            // Only the first filter in configuration order whose name is listed
                            // runs, even when several names are given.
                            foreach (var filter in source.FilterConfig)
                            {
                                if (paramFilterNames.Contains(filter.Name))
                                {
                                    // This changes the filter object held by the loaded definition
                                    // itself.
                                    filter.RunByDefault = true;
                                    runFilters.Add(filter);
                                    break;
                                }
                            }
                        }
                        {
                            // runFilters may be empty here, either for parameters without filter
                            // names or when no filter is marked RunByDefault.
                            var objMatchingResult = ObjectMatchingController.SearchObjectMatchings(source.SourceConfig, runFilters, searchText, om.MatchesPerSearchArea, page, objectRecId, objectType, null, SessionContext);
                            result.Add(source.SourceName, objMatchingResult);

                        }
                      
                    }
                }
            }
            // Keys are source names; a definition with two sources of the same name would make Add
            // throw.
            return result;
        }
    }
}
