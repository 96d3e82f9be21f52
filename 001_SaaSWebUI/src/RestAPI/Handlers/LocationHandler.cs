/*
 * Serves the country and state lists for the current tenant. Each list is read from the shared
 * cache, and when the cached value is absent or empty it is rebuilt by querying the AddressCountry
 * or AddressState table. Only rows with a non-blank short code are kept, and the result is cached
 * for about seven days. Both methods need SessionContext set first, since it supplies the
 * connection and the per-application cache key. Errors are logged and turned into a null result
 * instead of being thrown.
 */
using DataLayer;
using HEAT.Cache;
using HEAT.Cache.Extensions;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public class LocationHandler : ILocationHandler
    {
        private readonly LogAccess _logAccess = new LogAccess();

        /// <summary>
        /// Must be assigned before either method runs, as it opens the connection and forms the
        /// cache key prefix.
        /// </summary>
        public ISessionContext SessionContext { get; set; }

        /// <summary>
        /// Marked async but awaits nothing, so the query and cache work run synchronously before
        /// the task is returned.
        /// </summary>
        public async Task<CountryListModel> GetCountryList()
        {
            try
            {
                CountryListModel countries = new CountryListModel();

                // && binds tighter than ||, so the list is rebuilt when a cached model holds an
                // empty list, or when the model or its list is null after the lookup; a cached
                // non-empty list is returned as is.
                if (HeatCacheController.Cache.TryGetValue(SessionContext.ApplicationID() + "-country", out countries) && countries?.Countries?.Count == 0 || countries == null || countries.Countries == null)
                {
                    countries = new CountryListModel();
                    countries.Countries = new List<Country>();

                    using (var con = new Connection(this.SessionContext))
                    {
                        Query query = new Query
                        {
                            Connection = con
                        };
                        query.AddTable("AddressCountry", "v1",
                            null,
                            null);

                        query.AddFields("v1.countryLong",
                            "v1.CountryShort");

                        foreach (var c in query)
                        {
                            // Rows with a blank short code are skipped, so the cached list can be
                            // shorter than the table.
                            if (!string.IsNullOrWhiteSpace(c.Buffers["v1.CountryShort"].FetchString()))
                            {
                                countries.Countries.Add(new Country
                                {
                                    CountryLong = c.Buffers["v1.countryLong"].FetchString(),
                                    CountryShort = c.Buffers["v1.CountryShort"].FetchString()
                                });
                            }
                        }

                        // Subtracting two DateTime.Now readings gives a span of just under seven
                        // days, used as the cache lifetime.
                        var absoluteExpiritation = DateTime.Now.AddDays(7) - DateTime.Now;
                        HeatCacheController.Cache.Insert(SessionContext.ApplicationID() + "-country", countries, absoluteExpiritation);
                    }
                }

                return countries;
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so callers receive null and must handle that
                // case.
                _logAccess.LogError(ErrorCodes.APPSRV, LoggingContext.FromSessionContext(this.SessionContext), ex, $"Error retrieving country data for tenant : {this.SessionContext.ApplicationID()}");
            }
            return null;
        }

        public async Task<StateListModel> GetStateList()
        {
            try
            {
                StateListModel states = new StateListModel();

                // Same rebuild rule as the country list, stored under a separate "-states" key per
                // application.
                if (HeatCacheController.Cache.TryGetValue(SessionContext.ApplicationID() + "-states", out states) && states?.States?.Count == 0 || states == null || states.States == null)
                {
                    states = new StateListModel();
                    states.States = new List<State>();

                    using (var con = new Connection(this.SessionContext))
                    {
                        Query query = new Query
                        {
                            Connection = con
                        };
                        query.AddTable("AddressState", "v1",
                            null,
                            null);

                        query.AddFields("v1.country",
                            "v1.stateLong",
                            "v1.stateShort");

                        foreach (var s in query)
                        {
                            // Each kept state also carries the country value from its row,
                            // alongside its long and short names.
                            if (!string.IsNullOrWhiteSpace(s.Buffers["v1.stateShort"].FetchString()))
                            {
                                states.States.Add(new State
                                {
                                    CountryName = s.Buffers["v1.country"].FetchString(),
                                    StateLong = s.Buffers["v1.stateLong"].FetchString(),
                                    StateShort = s.Buffers["v1.stateShort"].FetchString()
                                });
                            }
                        }

                        // Cached for the same just-under-seven-day span as the countries.
                        var absoluteExpiritation = DateTime.Now.AddDays(7) - DateTime.Now;
                        HeatCacheController.Cache.Insert(SessionContext.ApplicationID() + "-states", states, absoluteExpiritation);
                    }
                }

                return states;
            }
            catch (Exception ex)
            {
                _logAccess.LogError(ErrorCodes.APPSRV, LoggingContext.FromSessionContext(this.SessionContext), ex, $"Error retrieving state data for tenant : {this.SessionContext.ApplicationID()}");
            }
            return null;
        }
    }
}
