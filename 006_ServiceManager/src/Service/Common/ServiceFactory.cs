/*
 * Resolves service instances by type, trying explicit registrations before attribute-marked
 * defaults. Register stores one factory per type and replaces any earlier one. GetService first
 * looks for an exact key, then for a registered type assignable to the request, then calls each
 * factory and keeps the first instance of the requested type, and last falls back to a default.
 * Defaults come from a single scan of loaded assemblies for classes carrying
 * DefaultServiceImplementationAttribute, and the result is cached per requested type, including a
 * cached null when nothing matches.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace ServiceManager.Service.Common
{
    public static class ServiceFactory
    {
        /// <summary>
        /// Keyed by the type named at registration; each value wraps either the fixed instance or
        /// the caller's factory.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<object>> Registrations = new ConcurrentDictionary<Type, Func<object>>();
        /// <summary>
        /// Entries are never removed, so a type gets one shared default object, or a permanent null
        /// once no match was found.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, object> Defaults = new ConcurrentDictionary<Type, object>();
        /// <summary>
        /// The scan runs once, on first need, so assemblies loaded after that are never searched.
        /// </summary>
        private static readonly Lazy<Type[]> DefaultImplementations = new Lazy<Type[]>(FindDefaultImplementations);

        public static void Register<T>(T instance) where T : class
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // This returns the same object on every resolve.
            Registrations[typeof(T)] = () => instance;
        }

        public static void Register<T>(Func<T> factory) where T : class
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            // The factory runs on every resolve, so each call can yield a new object.
            Registrations[typeof(T)] = () => factory();
        }

        /// <summary>
        /// Returns false when nothing was registered; cached defaults are left untouched.
        /// </summary>
        public static bool Unregister<T>()
        {
            Func<object> removed;
            return Registrations.TryRemove(typeof(T), out removed);
        }

        /// <summary>
        /// This checks only the exact type, so GetService may still succeed through the wider
        /// searches or a default.
        /// </summary>
        public static bool IsRegistered<T>()
        {
            return Registrations.ContainsKey(typeof(T));
        }

        public static T GetService<T>()
        {
            Func<object> factory;
            if (Registrations.TryGetValue(typeof(T), out factory))
            {
                return (T)factory();
            }

            // A registration under a class that implements IFoo answers GetService<IFoo>() here.
            // If several registered types qualify, dictionary enumeration order decides which one
            // wins.
            foreach (var registration in Registrations)
            {
                if (typeof(T).IsAssignableFrom(registration.Key))
                {
                    return (T)registration.Value();
                }
            }

            // Every factory runs until one matches, so factories can create objects even for
            // unrelated requests. This step finds, for example, an object registered as IA that
            // also implements the requested IB.
            foreach (var registration in Registrations)
            {
                object instance = registration.Value();
                if (instance is T)
                {
                    return (T)instance;
                }
            }

            object fallback = GetDefault(typeof(T));
            // A cached null default fails this test, so the request ends in the exception below.
            if (fallback is T)
            {
                return (T)fallback;
            }

            throw new InvalidOperationException(string.Format("No implementation of {0} has been registered with the ServiceFactory.", typeof(T).FullName));
        }

        private static object GetDefault(Type serviceType)
        {
            return Defaults.GetOrAdd(serviceType, type =>
            {
                // A candidate must implement the requested type, and its attribute's ServiceType
                // must be related to that type in either direction. So a class marked for IFoo
                // also answers requests for a base interface of IFoo. When several classes
                // qualify, the first in assembly and type order wins.
                Type implementation = DefaultImplementations.Value.FirstOrDefault(t => type.IsAssignableFrom(t)
                    && t.GetCustomAttributes<DefaultServiceImplementationAttribute>().Any(a => a.ServiceType.IsAssignableFrom(type) || type.IsAssignableFrom(a.ServiceType)));
                return implementation == null ? null : CreateDefault(implementation);
            });
        }

        private static object CreateDefault(Type implementation)
        {
            // A public static Instance property whose type is the implementation, or derives from
            // it, supplies a shared object. Otherwise the parameterless constructor is used, and
            // Activator throws if there is none.
            PropertyInfo shared = implementation.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            if (shared != null && implementation.IsAssignableFrom(shared.PropertyType))
            {
                return shared.GetValue(null);
            }

            return Activator.CreateInstance(implementation);
        }

        private static Type[] FindDefaultImplementations()
        {
            // Dynamic assemblies are excluded, and only concrete classes that declare the
            // attribute themselves are kept.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && t.IsDefined(typeof(DefaultServiceImplementationAttribute), false))
                .ToArray();
        }

        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that did load are still used, and the
                // null slots for failed types are dropped.
                return ex.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
