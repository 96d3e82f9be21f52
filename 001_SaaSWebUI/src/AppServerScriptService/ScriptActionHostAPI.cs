namespace SaaS.WebUI.AppServerScriptService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ScriptActionHostAPISoap", Namespace="SaaS.Services")]
    public class ScriptActionHostAPI : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback ExecuteOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetExternalDataOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetExternalPicklistDataOperationCompleted;
        
        private System.Threading.SendOrPostCallback SynchronizeDataOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public ScriptActionHostAPI() {
            this.Url = global::SaaS.WebUI.Properties.Settings.Default.SaaS_WebUI_AppServerScriptService_ScriptActionHostAPI;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event ExecuteCompletedEventHandler ExecuteCompleted;
        
        /// <remarks/>
        public event GetExternalDataCompletedEventHandler GetExternalDataCompleted;
        
        /// <remarks/>
        public event GetExternalPicklistDataCompletedEventHandler GetExternalPicklistDataCompleted;
        
        /// <remarks/>
        public event SynchronizeDataCompletedEventHandler SynchronizeDataCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("SaaS.Services/Execute", RequestNamespace="SaaS.Services", ResponseNamespace="SaaS.Services", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool Execute(string sessionKey, string tenantId, string tableRef, string recId, string script) {
            object[] results = this.Invoke("Execute", new object[] {
                        sessionKey,
                        tenantId,
                        tableRef,
                        recId,
                        script});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void ExecuteAsync(string sessionKey, string tenantId, string tableRef, string recId, string script) {
            this.ExecuteAsync(sessionKey, tenantId, tableRef, recId, script, null);
        }
        
        /// <remarks/>
        public void ExecuteAsync(string sessionKey, string tenantId, string tableRef, string recId, string script, object userState) {
            if ((this.ExecuteOperationCompleted == null)) {
                this.ExecuteOperationCompleted = new System.Threading.SendOrPostCallback(this.OnExecuteOperationCompleted);
            }
            this.InvokeAsync("Execute", new object[] {
                        sessionKey,
                        tenantId,
                        tableRef,
                        recId,
                        script}, this.ExecuteOperationCompleted, userState);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("SaaS.Services/GetExternalData", RequestNamespace="SaaS.Services", ResponseNamespace="SaaS.Services", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetExternalData(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObject, string args) {
            object[] results = this.Invoke("GetExternalData", new object[] {
                        sessionKey,
                        locale,
                        scriptId,
                        masterObjectName,
                        masterObject,
                        args});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetExternalDataAsync(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObject, string args) {
            this.GetExternalDataAsync(sessionKey, locale, scriptId, masterObjectName, masterObject, args, null);
        }
        
        /// <remarks/>
        public void GetExternalDataAsync(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObject, string args, object userState) {
            if ((this.GetExternalDataOperationCompleted == null)) {
                this.GetExternalDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetExternalDataOperationCompleted);
            }
            this.InvokeAsync("GetExternalData", new object[] {
                        sessionKey,
                        locale,
                        scriptId,
                        masterObjectName,
                        masterObject,
                        args}, this.GetExternalDataOperationCompleted, userState);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("SaaS.Services/GetExternalPicklistData", RequestNamespace="SaaS.Services", ResponseNamespace="SaaS.Services", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetExternalPicklistData(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObject, string validatorRef, string validatedFieldTableRef, string validatedField, string args) {
            object[] results = this.Invoke("GetExternalPicklistData", new object[] {
                        sessionKey,
                        locale,
                        scriptId,
                        masterObjectName,
                        masterObject,
                        validatorRef,
                        validatedFieldTableRef,
                        validatedField,
                        args});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetExternalPicklistDataAsync(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObject, string validatorRef, string validatedFieldTableRef, string validatedField, string args) {
            this.GetExternalPicklistDataAsync(sessionKey, locale, scriptId, masterObjectName, masterObject, validatorRef, validatedFieldTableRef, validatedField, args, null);
        }
        
        /// <remarks/>
        public void GetExternalPicklistDataAsync(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObject, string validatorRef, string validatedFieldTableRef, string validatedField, string args, object userState) {
            if ((this.GetExternalPicklistDataOperationCompleted == null)) {
                this.GetExternalPicklistDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetExternalPicklistDataOperationCompleted);
            }
            this.InvokeAsync("GetExternalPicklistData", new object[] {
                        sessionKey,
                        locale,
                        scriptId,
                        masterObjectName,
                        masterObject,
                        validatorRef,
                        validatedFieldTableRef,
                        validatedField,
                        args}, this.GetExternalPicklistDataOperationCompleted, userState);
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("SaaS.Services/SynchronizeData", RequestNamespace="SaaS.Services", ResponseNamespace="SaaS.Services", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SynchronizeData(string sessionKey, string scriptId, string scriptArgs) {
            this.Invoke("SynchronizeData", new object[] {
                        sessionKey,
                        scriptId,
                        scriptArgs});
        }
        
        /// <remarks/>
        public void SynchronizeDataAsync(string sessionKey, string scriptId, string scriptArgs) {
            this.SynchronizeDataAsync(sessionKey, scriptId, scriptArgs, null);
        }
        
        /// <remarks/>
        public void SynchronizeDataAsync(string sessionKey, string scriptId, string scriptArgs, object userState) {
            if ((this.SynchronizeDataOperationCompleted == null)) {
                this.SynchronizeDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSynchronizeDataOperationCompleted);
            }
            this.InvokeAsync("SynchronizeData", new object[] {
                        sessionKey,
                        scriptId,
                        scriptArgs}, this.SynchronizeDataOperationCompleted, userState);
        }
        
        private void OnExecuteOperationCompleted(object arg) {
            if ((this.ExecuteCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ExecuteCompleted(this, new ExecuteCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        private void OnGetExternalDataOperationCompleted(object arg) {
            if ((this.GetExternalDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetExternalDataCompleted(this, new GetExternalDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        private void OnGetExternalPicklistDataOperationCompleted(object arg) {
            if ((this.GetExternalPicklistDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetExternalPicklistDataCompleted(this, new GetExternalPicklistDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        private void OnSynchronizeDataOperationCompleted(object arg) {
            if ((this.SynchronizeDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SynchronizeDataCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ExecuteCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;
        
        internal ExecuteCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetExternalDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;
        
        internal GetExternalDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetExternalPicklistDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;
        
        internal GetExternalPicklistDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
}
