/*
 * Forwards validation-list requests from Ext.Direct clients to an injected provider and returns
 * each result serialized as JSON, holding no state beyond that provider.
 */
using System.Collections.Generic;
using System.Web.Mvc;

using SaaS.WebUI.MVC.CustomActionInvokers;

using ActionShared;

using AppServer.Common.Exceptions;

using DataLayer;

using Ext.Direct;
using Ext.Direct.Mvc.Attributes;

using HEAT.WebUI;

using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;

using Ninject;

using ServiceManager.DataLayer;
using ServiceManager.GridData;
using Ext.Direct.Mvc;

namespace SaaS.WebUI.MVC.DirectControllers
{
    /// <summary>
    /// Publishes these actions to clients under the ObjectWorkspace Direct API name.
    /// </summary>
    [DirectApi("ObjectWorkspace")]
    public class ValidationListProviderController : DirectController
    {
        private readonly IValidationListProvider validationListProvider;

        public ValidationListProviderController(IValidationListProvider validationListProvider)
        {
            this.validationListProvider = validationListProvider;
        }

        /// <summary>
        /// Passes the id list through unchanged, so the provider alone shapes the reply.
        /// </summary>
        public DirectResult GetValidationListsInfo(List<string> ids)
        {
            return Json(validationListProvider.GetValidationListsInfo(ids));
        }

        /// <summary>
        /// All five arguments go straight to the provider; this action only wraps its data for the
        /// Direct response.
        /// </summary>
        public DirectResult GetValidationListData(string validatorRef, string validatedField, string searchPattern, DataModel dataModel, string objectId)
        {
            return Json(validationListProvider.GetValidationListData(validatorRef, validatedField, searchPattern, dataModel, objectId));
        }
    }
}
