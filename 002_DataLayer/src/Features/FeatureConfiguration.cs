/*
 * Holds parsed feature-flag settings: the provider name, a prefix for feature keys and any other
 * parameters. FromConnectionString hands the parsing to FeatureConfigurationParser.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DataLayer.Features
{
    public class FeatureConfiguration
    {
        [SuppressMessage("CodeQuality", "IDE0067:Dispose objects before losing scope", Justification = "ConfigurationParser doesn't require disposal")]
        public static FeatureConfiguration FromConnectionString(string connectionString)
        {
            return new FeatureConfigurationParser().Parse(connectionString);
        }

        /// <summary>
        /// Kept when the string names no provider, or when it is empty.
        /// </summary>
        public string ProviderName = "CentralConfig";
        public string FeaturePrefix = "";
        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>();
    }
}
