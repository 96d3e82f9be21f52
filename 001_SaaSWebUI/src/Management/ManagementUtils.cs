/*
 * Helpers for management code. GetBuildVersion works out the running build's version string once
 * and keeps it in a static field for later calls. CreateSecondarySessionResetRule stamps a session
 * id onto a cache reset rule.
 */
using System.Diagnostics;
using System.Reflection;
using HEAT.Cache;

namespace SaaS.WebUI.Management
{
    public static class ManagementUtils
    {
        private static string _buildVersion;

        public static string GetBuildVersion()
        {
            if (_buildVersion == null)
            {
                var assembly = typeof(ManagementUtils).Assembly;
                var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                // An assembly with no file location has no file version, so this falls through to
                // the next choice.
                var fileVersion = string.IsNullOrEmpty(assembly.Location) ? null : FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
                // Prefers the file version, then the informational version, then the assembly
                // name's version.
                _buildVersion = fileVersion ?? informational ?? assembly.GetName().Version.ToString();
            }

            return _buildVersion;
        }

        /// <summary>
        /// Changes the given rule in place and returns that same object. A null rule passes through
        /// as null.
        /// </summary>
        public static HeatCacheResetRule CreateSecondarySessionResetRule(HeatCacheResetRule rule, string sessionId)
        {
            if (rule != null)
            {
                rule.SessionId = sessionId;
            }

            return rule;
        }
    }
}
