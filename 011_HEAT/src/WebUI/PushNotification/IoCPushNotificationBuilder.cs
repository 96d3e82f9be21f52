/*
 * Builds a single Autofac container on first use and resolves push notification services from it;
 * Resolve calls Register itself, so no setup call is required.
 */
using System;
using Autofac;

namespace HEAT.WebUI.PushNotification
{
    /// <summary>
    /// The container of the push notification services; the implementations of this namespace are registered for the interfaces they implement.
    /// </summary>
    public static class IoCPushNotificationBuilder
    {
        private static readonly object Sync = new object();
        private static IContainer container;

        public static void Register()
        {
            // The container is checked twice. The outer test skips locking once the container is
            // built, and the inner test stops a thread that waited on the lock from building it
            // again.
            if (container != null)
            {
                return;
            }
            lock (Sync)
            {
                if (container != null)
                {
                    return;
                }
                var builder = new ContainerBuilder();
                // Sub-namespaces match too, because the namespace test is a prefix test.
                builder.RegisterAssemblyTypes(typeof(IoCPushNotificationBuilder).Assembly)
                    .Where(t => t.Namespace != null && t.Namespace.StartsWith(typeof(IoCPushNotificationBuilder).Namespace, StringComparison.Ordinal) && !t.IsAbstract)
                    .AsImplementedInterfaces();
                container = builder.Build();
            }
        }

        public static T Resolve<T>()
        {
            Register();
            return container.Resolve<T>();
        }
    }
}
