/*
 * Publishes GetCustomListsInfo on the "ObjectWorkspace" Ext Direct API. It passes the requested
 * custom list types to an injected ICustomStoreProvider and returns that provider's response as
 * JSON with default serializer settings.
 */
using System.Collections.Generic;
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using HEAT.WebUI;
using HEAT.WebUI.CustomStore;
using Newtonsoft.Json;

namespace SaaS.WebUI.MVC.DirectControllers
{
    [DirectApi("ObjectWorkspace")]
    public class CustomListProviderController : DirectController
    {
        readonly ICustomStoreProvider customListProvider;

        public CustomListProviderController(ICustomStoreProvider customListProvider)
        {
            this.customListProvider = customListProvider;
        }

        public DirectResult GetCustomListsInfo(List<CustomStoreType> types)
        {
            var listResponse = customListProvider.GetCustomListsInfo(types);

            return Json(listResponse);
        }
    }
}
