using DataLayer;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.MetaObject;
using ServiceManager.AppServer.Contract;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface ICommonServiceAPI
    {     /// <summary>
          /// Select data from the datalayer
          /// </summary>
          /// <param name="query">ObjectQueryDefinition</param>
          /// <param name="context">Loged In User Context</param>
          /// <param name="searchQuery">SearchText</param>
          /// <param name="skip">skip records for pagination</param>
          /// <returns></returns>
        List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, ISessionContext context, string searchQuery = null, int skip = 0);


        /// <summary>
        /// Select data from the datalayer
        /// </summary>
        /// <param name="query">ObjectQueryDefinition</param>
        /// <param name="savedSearchId">FusionSavedSearchId</param>
        /// <param name="context">Loged In User Context</param>
        /// <param name="searchQuery">SearchText</param>
        /// <param name="skip">skip records for pagination</param>
        /// <param name="def"></param>
        /// <returns></returns>
        List<List<WebServiceBusinessObject>> SelectBySearchDef(ObjectQueryDefinition query, string savedSearchId, ISessionContext context, string searchQuery = null, int skip = 0, SearchDefinition def = null);


        /// <summary>
        /// Select data from the datalayer
        /// </summary>
        /// <param name="query">ObjectQueryDefinition</param>
        /// <param name="savedSearchId">FusionSavedSearchId</param>
        /// <param name="context">Loged In User Context</param>
        /// <param name="searchQuery">SearchText</param>
        /// <param name="skip">skip records for pagination</param>
        /// <returns></returns>
        List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, string savedSearchId, ISessionContext context, string searchQuery = null, int skip = 0);

        /// <summary>
        /// Select data from the datalayer based on a condition defined as expression.
        /// </summary>
        /// <param name="query">ObjectQueryDefinition</param>
        /// <param name="context">Loged In User Context</param>
        /// <param name="where">Expression as condition</param>
        /// <param name="searchQuery">SearchText</param>
        /// <param name="skip">skip records for pagination</param>
        /// <returns></returns>
        List<List<WebServiceBusinessObject>> Select(ObjectQueryDefinition query, ISessionContext context, Expression<System.Func<Record, bool>> where, string searchQuery = null, int skip = 0);

        /// <summary>
        /// Returns the Count of rows based on ObjectQueryDefinition
        /// </summary>
        /// <param name="query">ObjectQueryDefinition</param>
        /// <param name="context">ISessionContext</param>
        /// <param name="searchQuery">SearchText</param>
        /// <returns></returns>
        /// <param name="skip">skip records for pagination</param>
        /// <param name="savedSearchId">savedSearchId</param>
        /// <param name="def"></param>
        long GetRowsCountBasedOnQueryDefinition(ObjectQueryDefinition query, ISessionContext context, string searchQuery = null, int skip = 0, string savedSearchId = null, SearchDefinition def = null);

        /// <summary>
        /// It returns the existing unique object for the given commandData.
        /// </summary>
        /// <param name="commandData">Command data</param>
        /// <param name="searchFields">List of names which need to check for existing unique record</param>
        /// <param name="context">Loged In User Context</param>
        /// <returns></returns>
        List<List<WebServiceBusinessObject>> FindExistingUniqueObject(ObjectCommandData commandData, string[] searchFields, ISessionContext context);

        /// <summary>
        /// Returns the associated BO based on the search filters for the given actionId.
        /// </summary>
        /// <param name="actionId">Action id</param>
        /// <param name="sessionContext">Logged In User Context</param>
        /// <returns></returns>
        string GetBussinessObjectFromSavedSearchId(string actionId, ISessionContext sessionContext);
    }
}
