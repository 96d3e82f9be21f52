/*
 * Serializable snapshot of a session for the client: connection and app names, session key and
 * CSRF token, authorization and role state, user and role display names, admin, environment and UI
 * flags, build and log settings, time zone, start time and languages.
 */
using System;
using System.Collections.Generic;
using DataLayer;

namespace HEAT.WebUI.Security.Session
{
    [Serializable]
    public class SessionStatus
    {
        public string AppName { get; set; }
        public string ConnectionName { get; set; }
        public string SessionKey { get; set; }
        public string SessionCsrfToken { get; set; }
        /// <summary>
        /// Authorized is the flag the authenticate filters test; the authorize filter needs
        /// RoleAssigned as well.
        /// </summary>
        public bool Authorized { get; set; }
        public bool RoleAssigned { get; set; }
        public string UserName { get; set; }
        public string ActiveRole { get; set; }
        public string ActiveRoleDisplayName { get; set; }
        public bool HasMultipleRoles { get; set; }
        public bool IsSuperAdmin { get; set; }
        public bool IsBRADALINAdmin { get; set; }
        public bool IsFRSAdmin { get; set; }
        public bool IsAnonymous { get; set; }
        public bool IsMetaReadOnly { get; set; }
        /// <summary>
        /// Starts null, as do the language arrays; only AppSettings gets a default.
        /// </summary>
        public List<string> MetaReadOnlyExclusionList { get; set; }
        public bool IsOnPremise { get; set; }
        public bool IsFedRamp { get; set; }
        public bool IsSelfServiceRole { get; set; }
        public bool IsNewUI { get; set; }
        public bool IsMobileUI { get; set; }
        public bool UseRoleCloningFeature { get; set; }
        public bool LogoutOnSessionExpiry { get; set; }
        public bool ImageManagerUseDB { get; set; }
        public string BuildVersion { get; set; }
        public string ClientLogLevel { get; set; }
        public string TimezoneName { get; set; }
        public DateTime? SessionStarted { get; set; }
        public NameDisplayPair[] AvailableLanguages { get; set; }
        public NameDisplayPair[] AvailableLanguagePacks { get; set; }
        public string IPCMKey1 { get; set; }
        public string IPCMKey2 { get; set; }
        public string updateObjectMaxRow { get; set; }
        /// <summary>
        /// XmlSerializer skips AppSettings, so XML output lacks it; it starts empty, not null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Dictionary<string, string> AppSettings { get; set; } = new Dictionary<string, string>();
    }
}
