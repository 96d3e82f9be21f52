namespace SaaS.WebUI.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/SaaS/Services/CacheControl.asmx")]
        public string SaaS_WebUI_CacheControlClient_CacheControl {
            get {
                return ((string)(this["SaaS_WebUI_CacheControlClient_CacheControl"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/SaaS/Services/SessionControl.asmx")]
        public string SaaS_WebUI_SessionControlProxy_SessionControl {
            get {
                return ((string)(this["SaaS_WebUI_SessionControlProxy_SessionControl"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://sharepoint.example/_vti_bin/search.asmx")]
        public string SaaS_WebUI_SharePointSearchService_QueryService {
            get {
                return ((string)(this["SaaS_WebUI_SharePointSearchService_QueryService"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://sharepoint.example/_vti_bin/authentication.asmx")]
        public string SaaS_WebUI_SharepointAuthentificationService_Authentication {
            get {
                return ((string)(this["SaaS_WebUI_SharepointAuthentificationService_Authentication"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://click2talk.example:2323")]
        public string SaaS_WebUI_IPCMServiceProxy_Click2Talk {
            get {
                return ((string)(this["SaaS_WebUI_IPCMServiceProxy_Click2Talk"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/SaaS/serviceapi/scriptactionhostapi.asmx")]
        public string SaaS_WebUI_AppServerScriptService_ScriptActionHostAPI {
            get {
                return ((string)(this["SaaS_WebUI_AppServerScriptService_ScriptActionHostAPI"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/SaaS/Services/LdapPing.asmx")]
        public string SaaS_WebUI_LdapPing_LdapPing {
            get {
                return ((string)(this["SaaS_WebUI_LdapPing_LdapPing"]));
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/CentralConfig.Core/CentralConfig.asmx")]
        public string SaaS_WebUI_ConfigServiceAPI_ConfigServiceAPI {
            get {
                return ((string)(this["SaaS_WebUI_ConfigServiceAPI_ConfigServiceAPI"]));
            }
        }
    }
}
