/*
 * Hands out IConfiguration instances from a replaceable factory, by default a new
 * AppSettingsConfiguration on each call.
 */
using System;

namespace ServiceManager.Service.Common.Configuration
{
    public static class ConfigurationFactory
    {
        private static Func<IConfiguration> _factory = () => new AppSettingsConfiguration();

        public static IConfiguration GetConfiguration()
        {
            return _factory();
        }

        public static void SetFactory(Func<IConfiguration> factory)
        {
            // Null is rejected, so GetConfiguration always has a factory to call.
            _factory = factory ?? throw new ArgumentNullException("factory");
        }
    }
}
