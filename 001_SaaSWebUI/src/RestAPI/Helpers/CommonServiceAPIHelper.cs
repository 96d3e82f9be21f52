/*
 * Facade over ServiceAPICommon used by the REST API. Each method checks its required inputs and
 * forwards to the matching ServiceAPICommon call. On an exception it logs through one static
 * LogAccess and returns 0 or null instead of throwing. The Select overloads differ in which of
 * saved search id, where expression and search definition they pass, and each passes true as the
 * final argument. GetBussinessObjectFromSavedSearchId reads metadata directly and lets its
 * exceptions reach the caller.
 */
using DataLayer;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ServiceManager.AppServer.Contract;
using SaaS.WebUI.MetaObject;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Attributes;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using SaaS.WebUI.Hider.Common;
using SaaS.WebUI.Services;
using SaaS.WebUI.RestAPI.Handlers;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Service API Helpers
    /// </summary>
    [RestAPINamespaceAttribute(Name = Flags.RestAPINameSpace)]
    public class CommonServiceAPIHelper : ICommonServiceAPI
    {
        /// <summary>
        /// Shared by all instances and methods, and used only for error logging.
        /// </summary>
        private readonly static LogAccess _logger = new LogAccess();

        /// <summary>Get the Rows Count Based On Query
        /// </summary>
        public long GetRowsCountBasedOnQueryDefinition(ObjectQueryDefinition query, ISessionContext context, string searchQuery = null,
            int skip = 0, string saveSearchId = null, HEAT.ObjectMatching.Models.SearchDefinition def = null)
        {
            try
            {
                // A null query or context returns 0 without calling ServiceAPICommon. A failed
                // count also returns 0, so callers cannot tell an empty result from an error.
                if (query != null && context != null)
				{
					return ServiceAPICommon.GetCountofNumberOfRowsBasedOnQuery(query, saveSearchId, context, searchQuery, skip, def);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05201", SubSystemID.ODATAAPI, new LoggingContext(context.ApplicationID()), ex, "CommonServiceAPIHelper- Exception found at GetRowsCountBasedOnQueryDefinition");
            }
            return 0;
        }

        /// <summary>This method is used to retrieve the results using the ObjectQueryDefinition
        /// </summary>
        public List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, ISessionContext context, string searchQuery = null, int skip = 0)
        {
            
            try
            {
                // Returns null when query or context is null, and also after a logged exception.
                if (query != null && context != null)
                {
                    return ServiceAPICommon.Select(query, context, searchQuery, skip, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05200", SubSystemID.ODATAAPI, new LoggingContext(context.ApplicationID()), ex, "CommonServiceAPIHelper- Exception found at Select");
            }
            return null;
        }
        /// <summary>This method is used to retrieve the results using the ObjectQueryDefinition and where clause expression.
        /// </summary>
        public List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, ISessionContext context, Expression<Func<Record, bool>> where, string searchQuery = null, int skip = 0)
        {
            
            try
            {
                // Requires query, context and where. Null is passed in the saved search id
                // position.
                if (query != null && context != null && where != null)
                {
                    return ServiceAPICommon.Select(query, null, context, where, searchQuery, skip, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05200", SubSystemID.ODATAAPI, new LoggingContext(context.ApplicationID()), ex, "CommonServiceAPIHelper- Exception found at Select");
            }
            return null;
        }
        /// <summary>
        /// Get object Id of Duplicate Object
        /// </summary>
        public List<List<WebServiceBusinessObject>> FindExistingUniqueObject(ObjectCommandData commandData, string[] searchFields, ISessionContext context)
        {
            try
            {
                // Only context is checked here; commandData and searchFields go to
                // ServiceAPICommon as given.
                if (context != null)
                {
                    return ServiceAPICommon.FindExistingUniqueObject(commandData, searchFields, context);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05200", SubSystemID.ODATAAPI, new LoggingContext(context.ApplicationID()), ex, "CommonServiceAPIHelper- Exception found at FindExistingUniqueObject");
            }
            return null;
        }
        /// <summary>This method is used to retrieve the results using the ObjectQueryDefinition
        /// </summary>
        public List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, string savedSearchId, ISessionContext context, string searchQuery = null, int skip = 0)
        {
            try
            {
                if (query != null && context != null)
                {
                    // Passes null for the search definition. SelectBySearchDef below makes the
                    // same call with a definition supplied by the caller.
                    return ServiceAPICommon.Select(query, savedSearchId, context, searchQuery, skip, null, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05200", SubSystemID.ODATAAPI, new LoggingContext(context.ApplicationID()), ex, "CommonServiceAPIHelper- Exception found at Select");
            }
            return null;
        }

        public List<List<WebServiceBusinessObject>> SelectBySearchDef(ObjectQueryDefinition query, string savedSearchId, ISessionContext context, string searchQuery = null
            , int skip = 0, HEAT.ObjectMatching.Models.SearchDefinition def = null)
        {
            try
            {
                if (query != null && context != null)
                {
                    return ServiceAPICommon.Select(query, savedSearchId, context, searchQuery, skip, def, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05200", SubSystemID.ODATAAPI, new LoggingContext(context.ApplicationID()), ex, "CommonServiceAPIHelper- Exception found at SelectBySearchDef");
            }
            return null;
        }

        //<summary>Method to get the Object type from saved search id
        //</summary>
        public string GetBussinessObjectFromSavedSearchId(string actionId, ISessionContext sessionContext)
        {
            // The connection serves the saved search lookup and is disposed on return. Nothing
            // here is caught, so exceptions reach the caller.
            using (var con = new Connection(sessionContext))
            {
                var smd = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ISearchMetaData>(actionId, sessionContext, con);
                if (smd == null)
                {
                    // Code ISM_4000 maps in ErrorResponseResourceHelper to 400 Bad Request with
                    // the message Invalid Request Payload.
                    throw new CustomExceptionHandler("ISM_4000", new string[]
                    { "Invalid Action ID. Provide a valid Action ID and try again" });
                }
                // The search metadata's ObjectId identifies the table being searched. That table's
                // TableName is returned as the business object name.
                var metaData = Meta.Readonly.Get<ITableMetaData>(smd.ObjectId, sessionContext);
                return metaData.TableName;

            }
        }
    }
}
