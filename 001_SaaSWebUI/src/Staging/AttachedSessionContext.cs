/*
 * Points the current session at a second database. The caller's connection string is copied with
 * only its catalog changed. A session record is built with a new tenant id but the same session
 * id, login and key info, and the database is attached under that tenant. Most ISessionContext
 * calls are then forwarded to an inner SessionContext for that session. Dispose detaches the
 * database with the same tenant and session id, so each instance should be disposed when its work
 * is done.
 */
using System;
using Microsoft.AspNetCore.Http;
using HEAT.Cache;
using DataLayer;
using ServiceManager.Service.Common;
using CentralConfig.Contract;

namespace SaaS.WebUI.Staging
{
    /// <summary>
    /// Defines a session context for a session referencing two different databases, when at most one is attached at a time.
    /// Useful for copying data from one database to the other.
    /// </summary>
    public class AttachedSessionContext : ISessionContext, IDisposable
    {
        /// <summary>
        /// Both targets come from the config service. The value looked up by the current catalog
        /// name becomes the database name, and the value looked up by the application id becomes
        /// the tenant id.
        /// </summary>
        public AttachedSessionContext(ISessionContext sessionContext)
        {
            var configService = ServiceFactory.GetService<IConfigServiceAPI>();
            var parsedCs = new ParsedConnectionString(ODB.GetConnectionParams(sessionContext).ConnectionString);
            Initialize(sessionContext, 
                       configService.StagingTenantId(parsedCs.InitialCatalog), 
                       configService.StagingTenantApplicationId(sessionContext.ApplicationID()));
        }

        public AttachedSessionContext(ISessionContext sessionContext, string newDbName, string newTenantId)
        {
            Initialize(sessionContext, newDbName, newTenantId);
        }

        private void Initialize(ISessionContext sessionContext, string newDbName, string newTenantId)
        {
            var connectionParameters = ODB.GetConnectionParams(sessionContext);
            var parsedCs = new ParsedConnectionString(connectionParameters.ConnectionString);
            parsedCs.InitialCatalog = newDbName;

            SessionInfo sourceSessionInfo = SessionInfo.Get(sessionContext.ApplicationID(), sessionContext.SessionId());
            var destinationSessionInfo = new SessionInfo(newTenantId, sourceSessionInfo.SessionId, sourceSessionInfo.LoginId, sourceSessionInfo.KeyInfo);
            // The caller's current role is carried into the destination session's key info.
            destinationSessionInfo.KeyInfo.Role = sessionContext.CurrentRole();

            // Kept so that Dispose detaches the same tenant id that is attached below.
            this.StagingTenantId = newTenantId;
            
            // Cached database entries keyed by the staging tenant are cleared before the attach,
            // so they are not reused for the new connection.
            MetaDBMaintain.ResetCache(new HeatCacheKey(HeatCacheItemType.Database, this.StagingTenantId));
            ODB.AttachDatabase(destinationSessionInfo.TenantId, 
                               destinationSessionInfo.SessionId, 
                               new ConnectionParams(connectionParameters.Provider, parsedCs.ToString(), connectionParameters.UseServerTimeZone, destinationSessionInfo.TenantId), 
                               true);

            // Uses the HTTP context that is current during construction. GetHttpContext instead
            // converts whichever context is current when it is called.
            this.SessionContext = new SessionContext(destinationSessionInfo, Context.ContextConverter.Convert(System.Web.HttpContext.Current));
        }

        private ISessionContext SessionContext { get; set; }
        private string StagingTenantId { get; set; }
        #region ISessionContext Members

        public TimeZoneInfo Timezone()
        {
            // Resolved from the forwarded time zone name on each call.
            return DateTimeConversions.GetTimeZoneInfo(this.TimezoneName());
        }

        public string TimezoneName()
        {
            return this.SessionContext.TimezoneName();
        }

        public string LoginID()
        {
            return this.SessionContext.LoginID();
        }

        public string ApplicationID()
        {
            return this.SessionContext.ApplicationID();
        }

        public string CurrentRole()
        {
            return this.SessionContext.CurrentRole();
        }

        [Obsolete("StagingAreaID is not used.")]
        public string StagingAreaID()
        {
            // Always empty, whatever the inner context holds.
            return String.Empty;
        }

        public string SessionId()
        {
            return this.SessionContext.SessionId();
        }

        public string SessionKey()
        {
            return this.SessionContext.SessionKey();
        }

        public string SessionExpire()
        {
            return this.SessionContext.SessionExpire();
        }

        [Obsolete("Use Timezone() instead.")]
        public int SessionTZOffset()
        {
            return this.SessionContext.SessionTZOffset();
        }

        public string LanguageId()
        {
            return this.SessionContext.LanguageId();
        }

        public string LanguagePack()
        {
            return this.SessionContext.LanguagePack();
        }
        public string NativeLanguageId()
        {
            return this.SessionContext.NativeLanguageId();
        }

        public string ServerURL()
        {
            return this.SessionContext.ServerURL();
        }

        public string SurveyURL()
        {
            return this.SessionContext.SurveyURL();
        }

        public SessionPerks SessionPerks()
        {
            return this.SessionContext.SessionPerks();
        }
        public string SsoLoginId()
        {
            return this.SessionContext.SsoLoginId();
        }

        public string AuthProviderName()
        {
            return this.SessionContext.AuthProviderName();
        }

        public string SsoSessionIndex()
        {
            // Always throws. This context provides no SSO session index.
            throw new NotImplementedException("IsExternalAuth");
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // StagingTenantId and the forwarded session id equal the tenant and session id that
            // were passed to AttachDatabase.
            ODB.DetachDatabase(this.StagingTenantId, this.SessionId());
        }
        
        public string DefaultLanguagePack()
        {
            return SessionContext.DefaultLanguagePack();
        }

        public bool IsDefaultLanguagePack()
        {
            return SessionContext.IsDefaultLanguagePack();
        }

        public string Host()
        {
            return this.SessionContext.Host();
        }

        public HttpContext GetHttpContext()
        {
            // Converted anew on each call, not taken from the inner context.
            return Context.ContextConverter.Convert(System.Web.HttpContext.Current);
        }

        #endregion
    }
}
