/*
 * Reads the list of slave tenants and builds session contexts for them, so that admin screens can
 * read a slave tenant's business objects and table metadata from the master session.
 * GetTenantContext is the shared step. An empty tenant URL stays on the master context. Otherwise
 * it gets the tenant's stored API key through GetSlaveTenantKey, authorizes that key against the
 * tenant, checks that the key belongs to that tenant, and wraps the result with the current HTTP
 * request.
 */
using DataLayer;
using static DataLayer.Meta;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI;
using SaaS.WebUI.Context;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Services;
using System;
using System.Collections.Generic;
using System.Web;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class MultiTenantApi
    {
        /// <summary>
        /// Returns one [RecId, TenantUrl] pair for each row of the slave tenants table, read
        /// through the caller's own context.
        /// </summary>
        public static IEnumerable<string[]> GetSlaveTenants(ISessionContext context)
        {
            List<string[]> list = new List<string[]>();
            using (Connection connection = new Connection(context))
            {
                ObjectQuery table = new ObjectQuery(context);
                table.Connection = connection;
                var tenant = table.AddTable("BRADALIN_SlaveTenants#");
                table.AddFields(tenant.TableKey ,"RecId", "TenantUrl");
                // Enumerating the query reads from the connection opened above, so the rows are
                // copied into the list before the using block disposes it.
                foreach (var slave in table)
                {
                    string[] item = {(string)slave.of[tenant, "RecId"],
                                    (string)slave.of[tenant, "TenantUrl"]};
                    list.Add(item);
                }
            }
            return list;
        }

        public static IEnumerable<BriefBusinessObject> GetTenantBriefBusinessObjects(ISessionContext context, string tenantUrl)
        {
            // Called with inContextRole false and ensureDefaultCulture true, so an empty tenantUrl
            // gives a clone of the master context with its language pack reset.
            return AppDesignCtrl.GetBriefBusinessObjects(MultiTenantApi.GetTenantContext(context, tenantUrl, false, true));
        }

        public static string GetObjectFields(ISessionContext masterContext, string tenantUrl, string tableRef)
        {
            // Uses the default arguments, so the key keeps its own role and the culture is reset
            // when tenantUrl is empty.
            var table = Readonly.Get<ITableMetaData>(tableRef, MultiTenantApi.GetTenantContext(masterContext, tenantUrl), null);

            return JsonObject.ObjectToJson(table.Fields);
        }

        /// <summary>
        /// Creates context for slave tenant based on its API key.
        /// Returns the master context, or a copy of it with the default language pack, if tenant is empty.
        /// </summary>
        public static ISessionContext GetTenantContext(ISessionContext context, string tenantUrl, bool inContextRole = false, bool ensureDefaultCulture = true)
        {
            // A null or empty tenantUrl means the master tenant itself, so no API key is involved.
            if (String.IsNullOrEmpty(tenantUrl))
            {
                if (!ensureDefaultCulture) return context;

                // The context is cloned so that resetting the language pack does not change the
                // caller's context.
                var srcContext = SessionContext.Clone(context);
                srcContext.ResetLanguagePack();
                return srcContext;
            }

            string key = GetSlaveTenantKey(context, tenantUrl);
            if (String.IsNullOrEmpty(key))
            {
                throw new ApplicationException($"Api key is not provided for {tenantUrl}");
            }

            SessionInfo sessionInfo = null;
            try
            {
                // SOAP faults become a message about the key or the landscape. Any other failure
                // is rethrown as a UserInterfaceException carrying its own message.
                sessionInfo = SessionController.AuthorizeAPIKey(key, tenantUrl, null, null);
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                throw new UserInterfaceException(S._E("There is no possibility to authorize provided API key. Please double check if referenced key exists in {0} and tenant is in the same landscape.", tenantUrl));
            }
            catch (Exception x) { throw new UserInterfaceException(S._E(x.Message)); }

            if (sessionInfo == null) throw new UserInterfaceException(S._E("There is no possibility to authorize provided key"));
            // Authorization can succeed with a key that belongs to another tenant, so the returned
            // TenantId must equal the requested URL.
            if (sessionInfo.TenantId != tenantUrl) throw new UserInterfaceException(S._E("Provided key is defined for {0}", sessionInfo.TenantId));
            // With inContextRole, the session switches to the caller's current role when it
            // differs from the key's role. The false argument is passed on as given.
            if (inContextRole && sessionInfo.KeyInfo.Role != context.CurrentRole())
                sessionInfo.ChangeRole(context.CurrentRole(), false);

            var httpContext = ContextConverter.Convert(HttpContext.Current);
            return new SessionContext(sessionInfo, httpContext);
        }
    }
}
