/*
 * Wraps a list of OBTATECIntegrationUpsertBOResponse items under BusinessObjects.
 */
using System.Collections.Generic;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.RestAPI.Model
{
    public class UpsertResponseModel
    {
        public List<OBTATECIntegrationUpsertBOResponse> BusinessObjects { get; set; }
    }
}
