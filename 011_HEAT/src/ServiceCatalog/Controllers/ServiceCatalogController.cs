/*
 * Builds the service catalog workspace configuration by filling its category list and its services
 * list from two calls to the category controller, both made with the same session.
 */
using DataLayer;
using HEAT.ServiceCatalog.Models.Configs;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceCatalogController
    {
        public static ServiceCatalogConfig GetServiceCatalogWorkspace(ISessionContext sessionContext)
        {
            return new ServiceCatalogConfig
            {
                Categories = ServiceReqCategoryController.GetCategories(sessionContext),
                Services = ServiceReqCategoryController.GetServicesLikeCategoriesWithAll(sessionContext)
            };
        }
    }
}
