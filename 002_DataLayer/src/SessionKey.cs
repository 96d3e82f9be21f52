using System;
using System.Globalization;

namespace DataLayer
{
    /// <summary>
    /// Represents a sessionkey consisting of 
    /// {TenantID,SessionID,Version} where 
    /// version is an optional string.
    /// Methods:
    /// Parse        - parses a string and returns a 
    ///                SessionKey (or null)
    /// GetTenantId  - gets the tenantId from the sessionkey.
    /// ToString     - Converts the sessionkey back to a string 
    ///                form
    /// </summary>
    public sealed class SessionKey
    {
        public readonly string TenantID;
        public readonly string SessionID;
        public readonly int Version;

        /// <summary>
        /// Used to fill in the version if there is no info
        /// </summary>
        public const string NO_BUILD_VERSION = "0";

        /// <summary>
        /// Creates an instance of the sessionkey and initialize it
        /// </summary>
        /// <param name="tenantID">TenantID</param>
        /// <param name="sessionID">SessionID</param>
        /// <param name="version">Version</param>
        public SessionKey(string tenantID, string sessionID, int version)
        {
            if (string.IsNullOrWhiteSpace(tenantID) || string.IsNullOrWhiteSpace(sessionID) || version < 0)
            {
                throw new ArgumentException();
            }

            this.TenantID = tenantID;
            this.SessionID = sessionID;
            this.Version = version;
        }

        /// <summary>
        /// Converts a Sessionkey into a string
        /// </summary>
        /// <returns>sessioinkey represented as a string</returns>
        public override string ToString()
        {
            return String.Join("#", TenantID, SessionID, Version.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Gets the TenantID from a sessionkey string
        /// </summary>
        /// <param name="sessionKeyStr">sessionkey as a string</param>
        /// <returns>TenantID</returns>
        public static string GetTenantId(string sessionKeyStr)
        {
            if (string.IsNullOrEmpty(sessionKeyStr))
            {
                return null;
            }

            string[] parts = sessionKeyStr.Split('#');
            if (parts.Length == 0)
            {
                return null;
            }

            return parts[0].Trim();
        }


        /// <summary>
        /// Returns the tenantId, or an empty string if it is blank
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public static string DonotUseToSessionKeyString(string tenantId)
        {
            if (!string.IsNullOrWhiteSpace(tenantId))
                return tenantId;

            return "";
        }

        /// <summary>
        /// Parses a string and returns a SessionKey (if
        /// the string is nonempty and valid, else null
        /// </summary>
        /// <param name="sessionKeyStr">A Sessionkey as a string</param>
        /// <returns>the sessionkey or null</returns>
        public static SessionKey Parse(string sessionKeyStr)
        {
            if (string.IsNullOrEmpty(sessionKeyStr)) return null;

            string[] parts = sessionKeyStr.Split('#');
            if (parts.Length < 2) return null;

            string tenantId = parts[0].Trim();
            string sessionId = parts[1].Trim();
            int version;
            if (parts.Length < 3 || !Int32.TryParse(parts[2].Trim(), out version) || version < 0)
            {
                version = 0;
            }

            if (!string.IsNullOrWhiteSpace(tenantId) && !string.IsNullOrWhiteSpace(sessionId))
                return new SessionKey(tenantId, sessionId, version);
            return null;
        }

        /// <summary>
        /// Hash value for 'value' string. We use keyed hash function 
        /// with encryption key
        /// </summary>
        /// <param name="value">Value to calculate the hash</param>
        /// <param name="encryptionKey">key value to use in the encryption algorithm</param>
        /// <returns>string</returns>
        public static string GetHash(string encryptionKey, params string[] value)
        {
            return SessionInfo.GetHash(encryptionKey, value);
        }
    }
}
