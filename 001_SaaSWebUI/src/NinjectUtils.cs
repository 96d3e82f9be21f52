/*
 * Builds the application's Ninject kernel, connects every platform module found in loaded
 * assemblies, and hands the kernel to MVC and Web API as their dependency resolver.
 * RegisterModules does all of this under one lock and replaces Kernel and Application on each
 * call. FindPlatformModuleTypes supplies the concrete IPlatformModule classes; the kernel
 * constructs each one before it is registered with, and initialized against, the shared
 * ApplicationConnector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ninject;
using Ninject.Modules;
using SaaS.Shared;
using SaaS.WebUI.IoC;

namespace SaaS.WebUI
{
    public static class NinjectUtils
    {
        private static readonly object SyncRoot = new object();

        public static IKernel Kernel { get; private set; }

        public static IPlatformApplication Application { get; private set; }

        public static void RegisterModules(IEnumerable<INinjectModule> modules)
        {
            lock (SyncRoot)
            {
                // A null module list is treated as empty, so the kernel then holds only the
                // bindings made below.
                var moduleList = (modules ?? Enumerable.Empty<INinjectModule>()).ToArray();
                Kernel = new StandardKernel(moduleList);
                Kernel.Bind<HEAT.WebUI.IAccountService>().To<SaaS.WebUI.Account.AccountService>();
                Kernel.Bind<HEAT.WebUI.ISimpleSessionService>().To<SaaS.WebUI.Account.SimpleSessionService>();
                Kernel.Bind<HEAT.WebUI.IValidationListProvider>().To<SaaS.WebUI.ValidationListProvider>();
                Kernel.Bind<HEAT.WebUI.Metadata.IMetadataProvider>().To<SaaS.WebUI.MetadataProvider>();
                Kernel.Bind<HEAT.WebUI.CustomStore.ICustomStoreProvider>().To<SaaS.WebUI.CustomStoreProvider>();
                Kernel.Bind<HEAT.WebUI.ClientObjectQuery.IClientObjectQuery>().To<SaaS.WebUI.ClientData.ClientObjectQuery>();
                Kernel.Bind<HEAT.WebUI.IClientObjectTreeQuery>().To<SaaS.WebUI.ClientData.ClientObjectTreeQuery>();
                Kernel.Bind<HEAT.WebUI.IClientData>().To<SaaS.WebUI.ClientData.ClientData>();
                Kernel.Bind<HEAT.ObjectMatching.IObjectMatchingProvider>().To<ObjectMatchingProvider>();
                Kernel.Bind<SaaS.WebUI.LogHelper.ILogAccess>().To<SaaS.WebUI.LogHelper.LogAccessWrapper>();
                // Only the memory cache repository is a singleton; the other bindings use
                // Ninject's default transient scope and are created anew per resolution.
                Kernel.Bind<HEAT.MetricsServer.Cache.Abstract.IMemoryCacheRepository>().To<HEAT.MetricsServer.Cache.MemoryCacheRepository>().InSingletonScope();
                Kernel.Bind<SaaS.WebUI.RestAPI.Interfaces.INeuronsBotsService>().To<SaaS.WebUI.RestAPI.Handlers.NeuronsBotsService>();

                var application = new ApplicationConnector();
                foreach (var moduleType in FindPlatformModuleTypes())
                {
                    // Modules are created by the kernel, so their constructors get the bindings
                    // above. IPlatformApplication is bound only after this loop, so modules
                    // receive the application through Initialize.
                    var module = (IPlatformModule)Kernel.Get(moduleType);
                    application.RegisterModule(module);
                    module.Initialize(application);
                }

                Kernel.Bind<IPlatformApplication>().ToConstant(application);
                Application = application;

                var resolver = new NinjectDependencyResolver(Kernel);
                // MVC and Web API keep separate resolver settings, so both are pointed at the same
                // resolver.
                System.Web.Mvc.DependencyResolver.SetResolver(resolver);
                System.Web.Http.GlobalConfiguration.Configuration.DependencyResolver = resolver;
            }
        }

        private static IEnumerable<Type> FindPlatformModuleTypes()
        {
            // Dynamic assemblies are skipped. An assembly that throws ReflectionTypeLoadException
            // still contributes the types that did load, with the null entries dropped.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(IPlatformModule).IsAssignableFrom(t)))
                {
                    yield return type;
                }
            }
        }
    }
}
