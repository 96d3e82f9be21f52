/*
 * Describes the host application as modules see it: its mode flags and default view, a registry of
 * modules looked up by name, and claim handling, where CompareClaimValues returns a nullable bool.
 */
using System.Collections.Generic;
using System.Security.Claims;

namespace SaaS.Shared
{
    public interface IPlatformApplication
    {
        ApplicationMode ApplicationMode { get; }

        bool Empty { get; }

        bool MaintenanceMode { get; }

        string DefaultView { get; }

        void RegisterModule(IPlatformModule module);

        IPlatformModule GetModule(string moduleName);

        IEnumerable<Claim> GetAllClaims(IEnumerable<Claim> authenticationClaims);

        IEnumerable<string> GetAllSupportedClaimTypes();

        bool? CompareClaimValues(string claimType, string claimValue, string checkedValue);
    }
}
