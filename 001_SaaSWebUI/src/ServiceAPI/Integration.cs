namespace SaaS.WebUI.ServiceAPI
{
    public class Integration : IntegrationNew
    {
        public Integration()
        {
        }

        public Integration(Microsoft.AspNetCore.Http.HttpContext httpContext)
            : base(httpContext)
        {
        }

        /// <summary>
        /// A signed token of the current session for the calls to the tenant's machine learning services.
        /// </summary>
        public string GetJwtToken()
        {
            // the access token that the tenant's Neurons client registration holds (renewed when due); "Not Authorized" without one
            string tenantId = SessionContext?.ApplicationID();
            var token = string.IsNullOrEmpty(tenantId) ? null : BrideRa.Integration.Adapter.Manager.TokenRequestManagerBase.GetInstance(tenantId)
                .GetAccessTokenAsync(tenantId, false, false).GetAwaiter().GetResult();
            return string.IsNullOrEmpty(token?.access_token) || !string.IsNullOrEmpty(token.error) ? "Not Authorized" : token.access_token;
        }
    }
}
