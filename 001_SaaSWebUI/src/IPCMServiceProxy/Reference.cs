namespace SaaS.WebUI.IPCMServiceProxy {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
        
        
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:Click2Talk")]
    public class Pair {
        
        private string keyField;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string key {
            get {
                return this.keyField;
            }
            set {
                this.keyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void StartApplicationCompletedEventHandler(object sender, StartApplicationCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="Click2Talk", Namespace="urn:Click2Talk")]
    [System.Xml.Serialization.SoapIncludeAttribute(typeof(Pair))]
    public class Click2Talk : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback StartApplicationOperationCompleted;
        
        private System.Threading.SendOrPostCallback InitC2TRequestOperationCompleted;
        
        private System.Threading.SendOrPostCallback CancelApplicationOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetApplicationsListOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public Click2Talk() {
            this.Url = global::SaaS.WebUI.Properties.Settings.Default.SaaS_WebUI_IPCMServiceProxy_Click2Talk;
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
        public event StartApplicationCompletedEventHandler StartApplicationCompleted;
        
        /// <remarks/>
        public event InitC2TRequestCompletedEventHandler InitC2TRequestCompleted;
        
        /// <remarks/>
        public event CancelApplicationCompletedEventHandler CancelApplicationCompleted;
        
        /// <remarks/>
        public event GetApplicationsListCompletedEventHandler GetApplicationsListCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="urn:Click2Talk", ResponseNamespace="urn:Click2Talk")]
        [return: System.Xml.Serialization.SoapElementAttribute("Code")]
        public int StartApplication(string AppName, Pair[] Params, out string Token) {
            object[] results = this.Invoke("StartApplication", new object[] {
                        AppName,
                        Params});
            Token = ((string)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public void StartApplicationAsync(string AppName, Pair[] Params) {
            this.StartApplicationAsync(AppName, Params, null);
        }
        
        /// <remarks/>
        public void StartApplicationAsync(string AppName, Pair[] Params, object userState) {
            if ((this.StartApplicationOperationCompleted == null)) {
                this.StartApplicationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnStartApplicationOperationCompleted);
            }
            this.InvokeAsync("StartApplication", new object[] {
                        AppName,
                        Params}, this.StartApplicationOperationCompleted, userState);
        }
        
        private void OnStartApplicationOperationCompleted(object arg) {
            if ((this.StartApplicationCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.StartApplicationCompleted(this, new StartApplicationCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="urn:Click2Talk", ResponseNamespace="urn:Click2Talk")]
        [return: System.Xml.Serialization.SoapElementAttribute("Code")]
        public int InitC2TRequest(string AppName, string ProfileRecId, string UserPhone, string ScreenpopObjectName, string ScreenpopObjectRecId, out string Token) {
            object[] results = this.Invoke("InitC2TRequest", new object[] {
                        AppName,
                        ProfileRecId,
                        UserPhone,
                        ScreenpopObjectName,
                        ScreenpopObjectRecId});
            Token = ((string)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public void InitC2TRequestAsync(string AppName, string ProfileRecId, string UserPhone, string ScreenpopObjectName, string ScreenpopObjectRecId) {
            this.InitC2TRequestAsync(AppName, ProfileRecId, UserPhone, ScreenpopObjectName, ScreenpopObjectRecId, null);
        }
        
        /// <remarks/>
        public void InitC2TRequestAsync(string AppName, string ProfileRecId, string UserPhone, string ScreenpopObjectName, string ScreenpopObjectRecId, object userState) {
            if ((this.InitC2TRequestOperationCompleted == null)) {
                this.InitC2TRequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnInitC2TRequestOperationCompleted);
            }
            this.InvokeAsync("InitC2TRequest", new object[] {
                        AppName,
                        ProfileRecId,
                        UserPhone,
                        ScreenpopObjectName,
                        ScreenpopObjectRecId}, this.InitC2TRequestOperationCompleted, userState);
        }
        
        private void OnInitC2TRequestOperationCompleted(object arg) {
            if ((this.InitC2TRequestCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.InitC2TRequestCompleted(this, new InitC2TRequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="urn:Click2Talk", ResponseNamespace="urn:Click2Talk")]
        [return: System.Xml.Serialization.SoapElementAttribute("Result")]
        public int CancelApplication(string Token) {
            object[] results = this.Invoke("CancelApplication", new object[] {
                        Token});
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="urn:Click2Talk", ResponseNamespace="urn:Click2Talk")]
        [return: System.Xml.Serialization.SoapElementAttribute("Code")]
        public int GetC2TStatus(string Token, out string Status, out int StatusId, out string Reason, out bool Final) {
            object[] results = this.Invoke("GetC2TStatus", new object[] {
                        Token});
            Status = ((string)(results[1]));
            StatusId = ((int)(results[2]));
            Reason = ((string)(results[3]));
            Final = ((bool)(results[4]));
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public void CancelApplicationAsync(string Token) {
            this.CancelApplicationAsync(Token, null);
        }
        
        /// <remarks/>
        public void CancelApplicationAsync(string Token, object userState) {
            if ((this.CancelApplicationOperationCompleted == null)) {
                this.CancelApplicationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCancelApplicationOperationCompleted);
            }
            this.InvokeAsync("CancelApplication", new object[] {
                        Token}, this.CancelApplicationOperationCompleted, userState);
        }
        
        private void OnCancelApplicationOperationCompleted(object arg) {
            if ((this.CancelApplicationCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CancelApplicationCompleted(this, new CancelApplicationCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="urn:Click2Talk", ResponseNamespace="urn:Click2Talk")]
        [return: System.Xml.Serialization.SoapElementAttribute("AppsList")]
        public string[] GetApplicationsList(out int Code) {
            object[] results = this.Invoke("GetApplicationsList", new object[0]);
            Code = ((int)(results[1]));
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public void GetApplicationsListAsync() {
            this.GetApplicationsListAsync(null);
        }
        
        /// <remarks/>
        public void GetApplicationsListAsync(object userState) {
            if ((this.GetApplicationsListOperationCompleted == null)) {
                this.GetApplicationsListOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetApplicationsListOperationCompleted);
            }
            this.InvokeAsync("GetApplicationsList", new object[0], this.GetApplicationsListOperationCompleted, userState);
        }
        
        private void OnGetApplicationsListOperationCompleted(object arg) {
            if ((this.GetApplicationsListCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetApplicationsListCompleted(this, new GetApplicationsListCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
    public class StartApplicationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal StartApplicationCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public int Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((int)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string Token {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
}
