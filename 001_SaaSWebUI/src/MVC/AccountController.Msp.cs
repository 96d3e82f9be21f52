using System;
using System.Linq;
using DataLayer;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.MVC
{
    public partial class AccountController
    {
        /// <summary>
        /// Checks that the signed-in user may work in the managed service provider's tenant.
        /// </summary>
        private void AuthorizeMSPTenant()
        {
            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            AuthorizeMSPTenant(accountService.GetCurrentSessionContext(this.HttpContext.Items), accountService.GetContextTenantId(this.HttpContext.Items, httpContextCore));
        }

        /// <summary>
        /// The user's organizational unit must be a primary MSP unit whose vanity URL is the tenant; else the sign-in is refused.
        /// </summary>
        public static void AuthorizeMSPTenant(ISessionContext sessionContext, string tenantId)
        {
            using (IConnection connection = new Connection(sessionContext))
            {
                string userRecId = ExpressionFunction.GetCurrentUserRecId(sessionContext, connection);
                var users = new Query { Connection = connection };
                users.AddTable(new IdentityStore(sessionContext).CurrentUserTableRef.TrimEnd('#').Split('#')[0]);
                users.AddField("OrgUnitLink_RecID");
                users.AddWhere(r => r.tf["RecId"] == userRecId);
                string userUnit = users.Select(r => r.tf["OrgUnitLink_RecID"].FetchString()).FirstOrDefault();

                var units = new Query { Connection = connection };
                units.AddTable("OrganizationalUnit");
                units.AddField("RecId");
                units.AddWhere(r => r.tf["IsMSPTenant"] == true && r.tf["IsPrimaryMSPTenant"] == true && r.tf["VanityURL"] == tenantId);
                if (string.IsNullOrEmpty(userUnit) || !units.Select(r => r.tf["RecId"].FetchString()).Contains(userUnit, StringComparer.OrdinalIgnoreCase))
                {
                    throw new Exception(S._S("Access Denied to this Tenant"));
                }
            }
        }
    }
}
