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
            throw new System.NotImplementedException();
        }
    }
}
