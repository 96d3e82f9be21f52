/*
 * Builds JSON definition payloads for the admin UI. Each method reads read-only metadata by name,
 * either role window options or role policy. It sets Definition to the text FormatDefinition
 * returns and tags the payload with its type, "window" or "accesspolicy", and the name.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class AdminUIController
    {
        public static JSONDefinitionData GetRoleWindowJson(string name, ISessionContext sessionContext)
        {
            JSONDefinitionData data = new JSONDefinitionData();
            data.Type = "window";
            data.Name = name;

            var md = Meta.Readonly.Get<IRoleWindowOptions>(name, sessionContext);

            data.Definition = FormatDefinition(md);

            return data;
        }

        public static JSONDefinitionData GetAccessPolicyJson(string name, ISessionContext sessionContext)
        {
            JSONDefinitionData data = new JSONDefinitionData();
            data.Type = "accesspolicy";
            data.Name = name;

            var md = Meta.Readonly.Get<IRolePolicyMetaData>(name, sessionContext);

            data.Definition = FormatDefinition(md);

            return data;
        }
    }
}
