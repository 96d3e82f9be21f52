using System;

namespace SaaS.WebUI.MVC
{
    public partial class AccountController
    {
        /// <summary>
        /// Checks that the signed-in user may work in the managed service provider's tenant.
        /// </summary>
        private void AuthorizeMSPTenant()
        {
            throw new NotImplementedException();
        }
    }
}
