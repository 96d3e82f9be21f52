using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Ninject;

namespace SaaS.WebUI.IoC
{
    /// <summary>
    /// Lets MVC and Web API build controllers (and the services they ask for) from the application kernel, so that
    /// constructor dependencies such as IAccountService are injected. Types the kernel cannot provide are left to the
    /// frameworks' defaults.
    /// </summary>
    public class NinjectDependencyResolver : IDependencyResolver, System.Web.Http.Dependencies.IDependencyResolver
    {
        private readonly IKernel _kernel;

        public NinjectDependencyResolver(IKernel kernel)
        {
            _kernel = kernel;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType.IsInterface || serviceType.IsAbstract)
            {
                return _kernel.TryGet(serviceType);
            }

            return typeof(IController).IsAssignableFrom(serviceType) || typeof(System.Web.Http.Controllers.IHttpController).IsAssignableFrom(serviceType)
                ? _kernel.Get(serviceType)
                : _kernel.TryGet(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return _kernel.GetAll(serviceType);
        }

        public System.Web.Http.Dependencies.IDependencyScope BeginScope()
        {
            return this;
        }

        public void Dispose()
        {
        }
    }
}
