using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using HEAT.WebUI;
using HEAT.WebUI.ClaimsSecurity;
using HEAT.WebUI.UISwitch;
using HEAT.WebUI.Workspace;
using SaaS.Shared;

namespace SaaS.WebUI.IoC
{
    /// <summary>
    /// Class collects all platform modules and pass application parameters per each module on application initialization
    /// </summary>
    public class ApplicationConnector : IPlatformApplication
    {
        private readonly List<IPlatformModule> _modules = new List<IPlatformModule>();
        private Dictionary<string, IAuthorizationClaimsProvider> _registeredClaimTypes;

        /// <summary>
        /// Not used by Service Manager
        /// </summary>
        private const ApplicationMode Mode = default(ApplicationMode);

        /// <summary>
        /// Returns the application mode
        /// </summary>
        public ApplicationMode ApplicationMode => Mode;

        /// <summary>
        /// True if application has no discovered modules
        /// </summary>
        public bool Empty => _modules.Count < 1;

        /// <summary>
        /// True if we want Application to start up in maintenance mode
        /// </summary>
        public bool MaintenanceMode => false;

        /// <summary>
        /// Returns name of default tab page UI
        /// </summary>
        public string DefaultView => null; // Passing NULL makes Platform take its own decision about default UI

        public List<WorkspaceDefinition> WorkspaceDefinitions { get; private set; }

        public List<UISwitchDefinition> UISwitchDefinitions { get; private set; }

        public ApplicationConnector()
        {
            _registeredClaimTypes = new Dictionary<string, IAuthorizationClaimsProvider>();
            WorkspaceDefinitions = new List<WorkspaceDefinition>();
            UISwitchDefinitions = new List<UISwitchDefinition>();
            UISwitchDefinitions.Add(new UISwitchDefinition()
            {
                Id = "DefaultUI",
                Description = "Default UI",
                Name = "Default Application UI",
                ConfigurationURI = "",
                URI = "~/",
            });
        }

        public void RegisterModule(IPlatformModule module)
        {
            if (module == null)
            {
                throw new System.ArgumentNullException("module");
            }

            _modules.Add(module);

            module.Enabled = true;

            //register module specific rules to Security Controller
            Global.ConfigEditor.SecurityControllerConfiguration.AddAuthorizeItems(module.EnableSecurityAuthorization);
            Global.ConfigEditor.SecurityControllerConfiguration.AddAuthorizeAllowPathItem(module.AuthorizeAllowPathAuthorization);
            Global.ConfigEditor.SecurityControllerConfiguration.AddDisableCSRFValidationItem(module.DisableCSRFValidation);
            if (module is IAuthorizationClaimsProvider)
            {
                RegisterProcessingClaimTypes((IAuthorizationClaimsProvider)module);
            }
            if (module is IWorkspaceProvider)
            {
                RegisterWorkspaces((IWorkspaceProvider)module);
            }
            if (module is IUIProvider)
            {
                RegisterUIs((IUIProvider)module);
            }
        }

        public IPlatformModule GetModule(string moduleName)
        {
            return _modules.FirstOrDefault(p => p.DisplayName == moduleName);
        }

        /// <summary>
        /// Calculates and returns all authorization claims from all plugins starting from authentication ones.
        /// </summary>
        /// <param name="authenticationClaims"></param>
        /// <returns></returns>
        public IEnumerable<Claim> GetAllClaims(IEnumerable<Claim> authenticationClaims)
        {
            List<Claim> result = new List<Claim>();
            // Request authorization claims by authentication ones from each IAuthorizationClaimsProvider module  
            _modules.Select(module => (module)).OfType<IAuthorizationClaimsProvider>().ToList().ForEach(
                p => { result.AddRange(p.GetAuthorizationClaims(authenticationClaims)); });
            return result;
        }

        public IEnumerable<string> GetAllSupportedClaimTypes()
        {
            List<string> result = new List<string>();
            // Request supported claim types from each IAuthorizationClaimsProvider module  
            _modules.Select(module => (module)).OfType<IAuthorizationClaimsProvider>().ToList().ForEach(
                p => { result.AddRange(p.GetSupportedClaimTypes()); });
            return result;
        }

        private void RegisterProcessingClaimTypes(IAuthorizationClaimsProvider claimsProvider)
        {
            var supportedClaimTypes = claimsProvider.GetSupportedClaimTypes();
            foreach (var ct in supportedClaimTypes)
            {
                this._registeredClaimTypes[ct] = claimsProvider;
            }
        }

        private void RegisterWorkspaces(IWorkspaceProvider workspaceProvider)
        {
            var workspaces = workspaceProvider.GetWorkspaceDefinitions();
            WorkspaceDefinitions.AddRange(workspaces ?? new List<WorkspaceDefinition>());
        }
        private void RegisterUIs(IUIProvider uiProvider)
        {
            var ui = uiProvider.GetUISwitchDefinitions();
            UISwitchDefinitions.AddRange(ui ?? new List<UISwitchDefinition>());
        }

        public bool? CompareClaimValues(string claimType, string claimValue, string checkedValue)
        {
            if (!this._registeredClaimTypes.ContainsKey(claimType))
                return null;

            return this._registeredClaimTypes[claimType].CompareClaimValues(claimType, claimValue, checkedValue);
        }

        public static ApplicationConnector Instance { get { return (ApplicationConnector)NinjectUtils.Application; } }
    }
}
