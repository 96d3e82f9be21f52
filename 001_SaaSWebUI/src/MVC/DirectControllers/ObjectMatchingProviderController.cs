/*
 * Publishes object-matching metadata lookup and search on the "ObjectMatching" Ext Direct API,
 * handing each call to an injected IObjectMatchingProvider and returning its result as JSON.
 */
using System.Collections.Generic;
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using HEAT.WebUI;
using Newtonsoft.Json;
using HEAT.ObjectMatching;

namespace SaaS.WebUI.MVC.DirectControllers
{
    [DirectApi("ObjectMatching")]
    public class ObjectMatchingProviderController : DirectController
    {
        readonly IObjectMatchingProvider provider;

        public ObjectMatchingProviderController(IObjectMatchingProvider provider)
        {
            this.provider = provider;
        }

        public DirectResult GetMetadata(List<string> objectMatchingNames)
        {
            var metadataResult = provider.GetMetadata(objectMatchingNames);

            return Json(metadataResult);
        }

        public DirectResult SearchAllObjectMatching(string objectMatchingName, string searchText, List<ObjectMatchingSourceParam> parameters, string objectRecId, string objectType)
        {
            // The provider result is cast to Dictionary<string, object>; any other runtime type
            // throws InvalidCastException, while null passes through.
            var matchingResult = (Dictionary<string, object>)provider.SearchAllObjectMatching(objectMatchingName, searchText, parameters, objectRecId, objectType);

            return Json(matchingResult);
        }
    }
}
