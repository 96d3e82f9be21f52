/*
 * Answers batched metadata requests on the "ObjectWorkspace" Ext Direct API by passing them to an
 * injected IMetadataProvider. It returns the response with its own serializer settings rather than
 * Json(). Those settings drop members that are null or at their type's default value, such as 0 or
 * false. The client therefore has to treat an absent member as its default.
 */
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using HEAT.WebUI;
using HEAT.WebUI.Metadata;
using HEAT.WebUI.MetadataRequest;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SaaS.WebUI.MVC.DirectControllers
{
    [DirectApi("ObjectWorkspace")]
    public class MetadataProviderController : DirectController
    {
        IMetadataProvider metadataProvider;

        public MetadataProviderController(IMetadataProvider metadataProvider)
        {
            this.metadataProvider = metadataProvider;
        }

        #region Direct Methods

        public DirectResult GetMetadata(List<RequestItem> requests)
        {
            MetadataProviderResponse response = metadataProvider.GetMetadata(requests);

            return new DirectResult
            {
                Data = response,
                Settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                }
            };
        }

        #endregion
    }
}
