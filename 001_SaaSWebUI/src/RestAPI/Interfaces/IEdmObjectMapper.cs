using System.Collections.Generic;
using Microsoft.OData.Edm;
using ServiceManager.AppServer.Contract;
using Microsoft.AspNet.OData;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IEdmObjectMapper
    {
        /// <summary>
        /// Maps BusinessObject Instance to EdmEntityObject Instance.
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="boInstance">BusinessObject Instance</param>
        /// <returns></returns>
        IEdmEntityObject MapBusinessObjectToEdmEntityObject(IEdmEntityType type, WebServiceBusinessObject boInstance);

        /// <summary>
        /// Maps BusinessObject Instance to EdmEntityObject Instance. Add dependent objects in EdmEntityObject Instance
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="boInstance">BusinessObject Instance</param>
        /// <param name="dependentObjects">Dependent Business objects to be added in EdmEntityObject Instance</param>
        /// <returns></returns>
        IEdmEntityObject MapBusinessObjectToEdmEntityObject(IEdmEntityType type, WebServiceBusinessObject boInstance, List<GetDependentObjectsModel> dependentObjects);


        /// <summary>
        /// Maps BusinessObject Instance to List of EdmEntityObjectw.
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="boInstance">BusinessObject Instance</param>
        /// <returns></returns>
        IList<IEdmEntityObject> MapBusinessObjectToEdmEntityObjectList(IEdmEntityType type, WebServiceBusinessObject boInstance);

        /// <summary>
        /// Method to convert BusinessObject list to EdmEntityObject list.
        /// </summary>
        /// <param name="type">IEdmEntityType</param>
        /// <param name="gridItems">List</param>
        /// <returns>List</returns>
        IList<IEdmEntityObject> MapBusinessObjectsListToEdmEntityObjectList(IEdmEntityType type, List<List<WebServiceBusinessObject>> gridItems);

        /// <summary>
        /// Maps data of Grid Name Instance to EdmEntityObject Instance.
        /// </summary>
        /// <param name="type">Entity type</param>
        /// <param name="gridDataJsonString">Grid Data as JSON String</param>
        /// <returns></returns>
        IList<IEdmEntityObject> MapGridDataToEdmEntityObject(IEdmEntityType type, string gridDataJsonString);
    }
}
