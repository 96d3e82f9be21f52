namespace SaaS.WebUI.SessionControlProxy {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
        
        
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void ResetRuntimeCacheCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void ResetFRSNotificationCacheCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void SendSocialNotificationCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SessionControlSoap", Namespace="http://tempuri.org/")]
    public class SessionControl : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback ResetRuntimeCacheOperationCompleted;
        
        private System.Threading.SendOrPostCallback ResetFRSNotificationCacheOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendSocialNotificationOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public SessionControl() {
            this.Url = global::SaaS.WebUI.Properties.Settings.Default.SaaS_WebUI_SessionControlProxy_SessionControl;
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
        public event ResetRuntimeCacheCompletedEventHandler ResetRuntimeCacheCompleted;
        
        /// <remarks/>
        public event ResetFRSNotificationCacheCompletedEventHandler ResetFRSNotificationCacheCompleted;
        
        /// <remarks/>
        public event SendSocialNotificationCompletedEventHandler SendSocialNotificationCompleted;

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ResetRuntimeCache", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void ResetRuntimeCache(string tenantId, string sessionId) {
            this.Invoke("ResetRuntimeCache", new object[] {
                        tenantId,
                        sessionId});
        }
        
        /// <remarks/>
        public void ResetRuntimeCacheAsync(string tenantId, string sessionId) {
            this.ResetRuntimeCacheAsync(tenantId, sessionId, null);
        }
        
        /// <remarks/>
        public void ResetRuntimeCacheAsync(string tenantId, string sessionId, object userState) {
            if ((this.ResetRuntimeCacheOperationCompleted == null)) {
                this.ResetRuntimeCacheOperationCompleted = new System.Threading.SendOrPostCallback(this.OnResetRuntimeCacheOperationCompleted);
            }
            this.InvokeAsync("ResetRuntimeCache", new object[] {
                        tenantId,
                        sessionId}, this.ResetRuntimeCacheOperationCompleted, userState);
        }
        
        private void OnResetRuntimeCacheOperationCompleted(object arg) {
            if ((this.ResetRuntimeCacheCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ResetRuntimeCacheCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ResetFRSNotificationCache", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void ResetFRSNotificationCache() {
            this.Invoke("ResetFRSNotificationCache", new object[0]);
        }
        
        /// <remarks/>
        public void ResetFRSNotificationCacheAsync() {
            this.ResetFRSNotificationCacheAsync(null);
        }
        
        /// <remarks/>
        public void ResetFRSNotificationCacheAsync(object userState) {
            if ((this.ResetFRSNotificationCacheOperationCompleted == null)) {
                this.ResetFRSNotificationCacheOperationCompleted = new System.Threading.SendOrPostCallback(this.OnResetFRSNotificationCacheOperationCompleted);
            }
            this.InvokeAsync("ResetFRSNotificationCache", new object[0], this.ResetFRSNotificationCacheOperationCompleted, userState);
        }
        
        private void OnResetFRSNotificationCacheOperationCompleted(object arg) {
            if ((this.ResetFRSNotificationCacheCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ResetFRSNotificationCacheCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/SendSocialNotification", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SendSocialNotification(string group, string sFeed, int notificationType, string notificationId, string clientId) {
            this.Invoke("SendSocialNotification", new object[] {
                        group,
                        sFeed,
                        notificationType,
                        notificationId,
                        clientId});
        }
        
        /// <remarks/>
        public void SendSocialNotificationAsync(string group, string sFeed, int notificationType, string notificationId, string clientId) {
            this.SendSocialNotificationAsync(group, sFeed, notificationType, notificationId, clientId, null);
        }
        
        /// <remarks/>
        public void SendSocialNotificationAsync(string group, string sFeed, int notificationType, string notificationId, string clientId, object userState) {
            if ((this.SendSocialNotificationOperationCompleted == null)) {
                this.SendSocialNotificationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendSocialNotificationOperationCompleted);
            }
            this.InvokeAsync("SendSocialNotification", new object[] {
                        group,
                        sFeed,
                        notificationType,
                        notificationId,
                        clientId}, this.SendSocialNotificationOperationCompleted, userState);
        }
        
        private void OnSendSocialNotificationOperationCompleted(object arg) {
            if ((this.SendSocialNotificationCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendSocialNotificationCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
}
