/*
 * Saves a role's access policy from its JSON definition. If the JSON cannot be parsed, it returns
 * ok=false with the parser's message. Otherwise SetRolePolicy stores the policy under data.Name on
 * a new connection that is disposed afterwards, and ok is set to true. An exception from
 * SetRolePolicy propagates to the caller.
 */
using System;
using System.Globalization;
using DataLayer;
using DataLayer.Security;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class AdminUIController
    {
        private static UpdateDefResponse UpdateAccessPolicy(JSONDefinitionData data, ISessionContext context)
        {
            var response = new UpdateDefResponse { ok = false };

            AccessPolicyDefinition policy;
            try
            {
                policy = JsonObject.JsonToObject<AccessPolicyDefinition>(data.Definition);
            }
            catch (Exception ex)
            {
                response.message = String.Format(CultureInfo.InvariantCulture, "malformed json access policy definition: {0}", ex.Message);
                return response;
            }

            using (var connection = new Connection(context))
            {
                SecurityAdministration.SetRolePolicy(data.Name, policy, context, connection);
            }

            response.ok = true;
            return response;
        }
    }
}
