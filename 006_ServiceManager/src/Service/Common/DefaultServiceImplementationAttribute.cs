/*
 * Marks a concrete class as a fallback implementation that ServiceFactory can create for the given
 * service type. A class may carry several of these, and subclasses do not inherit them.
 */
using System;

namespace ServiceManager.Service.Common
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class DefaultServiceImplementationAttribute : Attribute
    {
        public DefaultServiceImplementationAttribute(Type serviceType)
        {
            ServiceType = serviceType ?? throw new ArgumentNullException(nameof(serviceType));
        }

        public Type ServiceType { get; }
    }
}
