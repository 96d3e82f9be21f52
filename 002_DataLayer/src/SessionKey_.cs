/*
 * Holds the fields of a '#'-separated session key together with its HMAC hash. CreateAndCalcHash
 * stamps the current expected DB revision and computes the hash through SessionKeyIntergrity.
 * Parse rebuilds a key from text and keeps the stored hash as given. IsHashValid, IsDbVersionValid
 * and IsBuildVersionValid then recompute or compare against current values. SessionKeyString
 * writes the key back in the form Parse reads, url-encoding the login id that Parse url-decodes.
 */
namespace DataLayer
{
    using System;
    using System.Web;

    public class SessionKey_
    {
        private string m_tenantID;
        private string m_loginID;
        private string m_sessionID;
        private string m_currentRole;
        private int m_dbRevision;
        private string m_buildVersion;
        private string m_sessionHash;
        private SessionPerks m_perks;
        private bool m_TempPassword = false;

        public const string NO_BUILD_VERSION = "0";
        // Number of mandatory parts; the temp password flag is optional
        private const int KEY_PARTS_COUNT = 8;

        public static SessionKey_ Parse(string sessionKeyStr)
        {
            if (string.IsNullOrEmpty(sessionKeyStr))
                return null;

            // 0 [tenant] 1 [loginid] 2 [sessionid] 3 [dbRevision] 4 [buildversion] 5 [hash] 6 [currentrole] 7 [perks] 8 [temppassword]
            string[] parts = sessionKeyStr.Split('#');
            // Fewer than eight parts gives null. Exactly eight gives a key with the temp password
            // flag false, and a ninth part supplies the flag.
            if (parts.Length >= KEY_PARTS_COUNT)
            {
                string tenantID = parts[0];
                // Reverses the url encoding SessionKeyString applies to the login id.
                string loginID = HttpUtility.UrlDecode(parts[1]);
                string sessionID = parts[2];
                int dbRevision;
                // A revision that is not an integer rejects the whole key.
                if (!int.TryParse(parts[3], out dbRevision))
                {
                    return null;
                }

                string buildVersion = parts[4];
                string hash = parts[5];
                // Text that is not valid Base64 is kept as the role unchanged.
                string currentRole = CookieEncoding.Decode(parts[6]);
                int perksParsed;
                // An unparsable perks part leaves 0.
                int.TryParse(parts[7], out perksParsed);
                SessionPerks perks = (SessionPerks)0;
                // Any number not defined in SessionPerks also becomes 0.
                if (Enum.IsDefined(typeof(SessionPerks), perksParsed))
                {
                    perks = (SessionPerks)perksParsed;
                }

                bool tempPassword = false;
                if (parts.Length > KEY_PARTS_COUNT)
                {
                    // Only "true" or "false", in any case, parses; anything else leaves the flag
                    // false.
                    bool.TryParse(parts[KEY_PARTS_COUNT], out tempPassword);
                }

                return new SessionKey_(tenantID, loginID, currentRole, sessionID, dbRevision, buildVersion, hash, perks, tempPassword);
            }

            return null;
        }

        /// <summary>
        /// Sessionkey of string format, parts separated by '#': 
        /// {0} [tenant]
        /// {1} [login id, url encoded]
        /// {2} [session id]
        /// {3} [db revision]
        /// {4} [build version]
        /// {5} [hash value]
        /// {6} [currentRole, cookie encoded] 
        /// {7} [perks] 
        /// {8} [temp password flag]
        /// 
        /// Format of hash
        /// 
        /// Base64 encoded.
        /// 
        /// The hash is created with:
        /// 
        /// * HMAC-SHA1 keyed with the encryption key,
        /// * tenantID, loginID, sessionID, db revision, build version, currentRole and perks,
        ///   and the temp password flag when it is set,
        ///   joined with "|" into a UTF8 encoded string
        /// </summary>        
        public static SessionKey_ CreateAndCalcHash(
            string tenantID,
            string loginId,
            string currentRole,
            string sessionID,
            string buildVersion,
            string encryptionKey)
        {
            return CreateAndCalcHash(tenantID, loginId, currentRole, sessionID, buildVersion, encryptionKey, 0);
        }

        public static SessionKey_ CreateAndCalcHash(
            string tenantID,
            string loginId,
            string currentRole,
            string sessionID,
            string buildVersion,
            string encryptionKey,
            SessionPerks perks)
        {
            // The revision is read at creation, so IsDbVersionValid holds only until the expected
            // revision changes.
            int dbRevision = MetaDBMaintain.ExpectedDBRevision();
            string hash = SessionKeyIntergrity.CreateSessionKeyHash(tenantID, loginId, currentRole, sessionID, dbRevision, buildVersion, encryptionKey, perks);
            return new SessionKey_(tenantID, loginId, currentRole, sessionID, dbRevision, buildVersion, hash, perks);
        }

        public static SessionKey_ CreateAndCalcHash(
            string tenantID,
            string loginId,
            string currentRole,
            string sessionID,
            string buildVersion,
            string encryptionKey,
            SessionPerks perks,
            bool tempPassword)
        {
            int dbRevision = MetaDBMaintain.ExpectedDBRevision();
            // The flag goes into the hash as well as the key, so IsHashValid recomputes the same
            // value.
            string hash = SessionKeyIntergrity.CreateSessionKeyHash(tenantID, loginId, currentRole, sessionID, dbRevision, buildVersion, encryptionKey, perks, tempPassword);
            return new SessionKey_(tenantID, loginId, currentRole, sessionID, dbRevision, buildVersion, hash, perks, tempPassword);
        }

        /// <summary>
        /// No hash is set here, so the hash stays null and perks stay 0; the revision is the
        /// current expected one.
        /// </summary>
        public SessionKey_(string tenantID, string loginId, string currentRole, string sessionID, string buildVersion)
        {
            m_tenantID = tenantID;
            m_loginID = loginId;
            m_sessionID = sessionID;
            m_currentRole = currentRole;
            m_buildVersion = buildVersion;
            m_dbRevision = MetaDBMaintain.ExpectedDBRevision();
        }

        public SessionKey_(string tenantID, string loginId, string currentRole, string sessionID, int dbRevision, string buildVersion, string hash)
            : this(tenantID, loginId, currentRole, sessionID, dbRevision, buildVersion, hash, (SessionPerks)0)
        { }

        /// <summary>
        /// The chained constructor leaves the revision at 0, so it must be assigned here after the
        /// chain runs.
        /// </summary>
        public SessionKey_(string tenantID, string loginId, string currentRole, string sessionID, int dbRevision, string buildVersion, string hash, SessionPerks perks)
            : this(tenantID, loginId, currentRole, sessionID, buildVersion, hash)
        {
            m_dbRevision = dbRevision;

            m_perks = perks;
        }

        public SessionKey_(string tenantID, string loginId, string currentRole, string sessionID, int dbRevision, string buildVersion, string hash, SessionPerks perks, bool tempPassword)
            : this(tenantID, loginId, currentRole, sessionID, dbRevision, buildVersion, hash, perks)
        {
            m_TempPassword = tempPassword;
        }

        /// <summary>
        /// Stores the hash exactly as given, with no check against the other fields.
        /// </summary>
        public SessionKey_(
            string tenantID,
            string loginId,
            string currentRole,
            string sessionID,
            string buildVersion,
            string hash)
        {
            m_tenantID = tenantID;
            m_loginID = loginId;
            m_sessionID = sessionID;
            m_buildVersion = buildVersion;

            // stored hash, not a recalculated hash
            m_sessionHash = hash;
            m_currentRole = currentRole;
        }

        /// <summary>
        /// Recomputes over the stored fields, including perks and the temp flag, and compares the
        /// result with the stored hash as ordinal strings.
        /// </summary>
        public bool IsHashValid(string encryptionKey)
        {
            string hash = SessionKeyIntergrity.CreateSessionKeyHash(m_tenantID, m_loginID, m_currentRole, m_sessionID, m_dbRevision, m_buildVersion, encryptionKey, m_perks, m_TempPassword);
            return m_sessionHash == hash;
        }

        public bool IsDbVersionValid()
        {
            int dbRevision = MetaDBMaintain.ExpectedDBRevision();
            return m_dbRevision == dbRevision;
        }

        /// <summary>
        /// A stored "0" or a passed "0" matches any version; otherwise the strings must be equal.
        /// </summary>
        public bool IsBuildVersionValid(string buildVersion)
        {
            // NOTE IF *EITHER* VERSION IS 0 THEN WE ASSUME THAT THERE IS NOT A MISMATCH.
            if (m_buildVersion == NO_BUILD_VERSION)
                return true;

            if (buildVersion == NO_BUILD_VERSION)
                return true;

            return m_buildVersion == buildVersion;
        }

        public string TenantID
        {
            get { return m_tenantID; }
        }

        public string LoginID
        {
            get { return m_loginID; }
        }

        public string SessionID
        {
            get { return m_sessionID; }
        }

        public int DBRevision
        {
            get { return m_dbRevision; }
        }

        public string BuildVersion
        {
            get { return m_buildVersion; }
        }

        public string SessionHash
        {
            get { return m_sessionHash; }
        }

        public string CurrentRole
        {
            get { return m_currentRole; }
        }

        public SessionPerks Perks
        {
            get { return m_perks; }
        }
        public bool TempPassword
        {
            get { return m_TempPassword; }
        }
        /// <summary>
        /// Not stored: each read returns the ticks of the current UTC time plus one year, so two
        /// reads can differ.
        /// </summary>
        public long Expiration
        {
            get
            {
                //Session is valid for one year.
                DateTime dtContent = DateTime.UtcNow;
                dtContent = dtContent.AddYears(1);
                return dtContent.Ticks;
            }
        }

        public string ExpirationStr
        {
            get { return Expiration.ToString(); }
        }

        /// <summary>
        /// The format see the doc in <see cref="CreateAndCalcHash(string, string, string, string, string, string)"/>
        /// </summary>        
        private string GetSessionKeyString(string encryptionKey)
        {
                SessionKeyIntergrity.CreateSessionKeyHash(m_tenantID, m_loginID, m_currentRole, m_sessionID, m_dbRevision, m_buildVersion, encryptionKey, m_perks);
            // Unlike SessionKeyString, the login id goes in without url encoding.
            return SessionKeyIntergrity.SessionKeyToString(m_tenantID, m_loginID, m_currentRole, m_sessionID, m_dbRevision, m_buildVersion, m_sessionHash, m_perks, m_TempPassword);
        }

        public string SessionKeyString
        {
            get
            {
                    // For legacy compatibility, these must be url-encoded because they were not originally encoded by HttpResponse.Cookie mechanics
                    string loginID = HttpUtility.UrlEncode(m_loginID);
                    // Parse url-decodes part 1, so this string round-trips to an equal login id.
                    return SessionKeyIntergrity.SessionKeyToString(m_tenantID, loginID, m_currentRole, m_sessionID, m_dbRevision, m_buildVersion, m_sessionHash, m_perks, m_TempPassword);
            }
        }
        
        public string SessionKeyAuthTokenString
        {
            get
            {
                // For legacy compatibility, these must be url-encoded because they were not originally encoded by HttpResponse.Cookie mechanics
                string loginID = HttpUtility.UrlEncode(m_loginID);
                // The role part is written empty, while the hash part stays the one stored for the
                // key.
                return SessionKeyIntergrity.SessionKeyToString(m_tenantID, loginID, "", m_sessionID, m_dbRevision, m_buildVersion, m_sessionHash, m_perks, m_TempPassword);
            }
        }
    }
}
