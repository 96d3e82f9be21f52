using SaaS.WebUI.RestAPI.Handlers;
using ServiceManager.CentralConfig.Contract;
using Autofac;
using SaaS.WebUI.RestAPI.Container;

namespace SaaS.WebUI.RestAPI.Filters.Authorization
{
    /// <summary>
    /// Perform route authentication
    /// </summary>
    public class AuthenticationFilter : System.Web.Http.Filters.AuthorizationFilterAttribute
    {
        /// <summary>
        /// Data source Provider property
        /// </summary>
        private Odata.DataSource.IDataSourceProvider dataSourceProvider;

        /// <summary>
        /// Register container for dependency injection
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();

        /// <summary>
        /// Constructor to set default property
        /// </summary>
        public AuthenticationFilter()
        {
            dataSourceProvider = container.Resolve<Odata.DataSource.IDataSourceProvider>();
        }

        /// <summary>
        /// Constructor to set give property
        /// </summary>
        /// <param name="odataSourceProvider"></param>
        public AuthenticationFilter(Odata.DataSource.IDataSourceProvider odataSourceProvider)
        {
            dataSourceProvider = odataSourceProvider;
        }

        /// <summary>
        /// Authenticate route based on session
        /// </summary>
        /// <param name="actionContext"></param>
        public override void OnAuthorization(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (dataSourceProvider.GetSessionContextFromRequest(actionContext.Request) == null)
            {
                throw new System.Web.Http.HttpResponseException(new Handlers.CustomExceptionHandler("ISM_4001").response.ExecuteAsync(System.Threading.CancellationToken.None).Result);
            }
        }
    }
}
