/*
 * Presents a LINQ to SQL data context as an ISessionContext with a fixed identity: user and role
 * "Admin", language and language pack "en-US", and a time-zone offset of zero. The application ID
 * is the connection's database name. The two public constructors each create a session ID from the
 * "linqpad" prefix and a random number, then build the session key from the application ID and
 * that ID. IsLinqPadSessionId recognises IDs by that prefix. Many session members throw
 * NotSupportedException, so callers may use only the members that return values.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Linq;
using System.Security.Permissions;
using System.Security.Principal;
using System.Data;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ActivityManagement;
using MetaDataDefinition.Revisions.R1.SecurityService;

namespace DataLayer.LinqPad
{
	public class HeatDataContext : DataContext, ISessionContext
	{
		private const string _languageId = "en-US";
		private const string _languagePack = "en-US";

		private const string AdminUser = "Admin";
		private const string AdminRole = "Admin";
		private const string SessionIdPrefix = "linqpad";

		private readonly string _sessionKey;
		private readonly string _sessionId;
		private const string _provider = "System.Data.SqlClient";

        public HeatDataContext(DataContext dataContext) : base(dataContext.Connection, dataContext.Mapping.MappingSource)
        {
			// Next(1, 10000) yields 1 to 9999, so IDs run from "linqpad1" to "linqpad9999". This
			// must run before the next line, which reads the ID through SessionId().
			_sessionId = SessionIdPrefix + new Random().Next(1, 10000).ToString();
			// For a database named "Sales" and ID "linqpad42", the key is "Sales#linqpad42#1". The
			// base constructor must already have set the connection, because ApplicationID() reads
			// it.
			_sessionKey = String.Join("#", ApplicationID(), SessionId(), "1");
		}

        public HeatDataContext(string fileOrServerOrConnection) : base(fileOrServerOrConnection)
		{
			_sessionId = SessionIdPrefix + new Random().Next(1, 10000).ToString();
			_sessionKey = String.Join("#", ApplicationID(), SessionId(), "1");
		}

        /// <summary>
        /// This constructor and the two below it do not set the session ID or key, so SessionId()
        /// and SessionKey() return null on contexts built through them.
        /// </summary>
        private HeatDataContext(string fileOrServerOrConnection, System.Data.Linq.Mapping.MappingSource mapping) : base(fileOrServerOrConnection, mapping) { }

        private HeatDataContext(IDbConnection connection) : base(connection) { }
        private HeatDataContext(IDbConnection connection, System.Data.Linq.Mapping.MappingSource mapping) : base(connection, mapping) { }

		public string ConnectionString()
		{
			return Connection.ConnectionString;
		}

		public string Provider()
		{
			return _provider;
		}

		public static bool IsLinqPadSessionId(string sessionId)
		{
			// A null ID returns false. Any ID that starts with the prefix matches, such as
			// "linqpad42".
			return sessionId != null && sessionId.StartsWith(SessionIdPrefix);
		}

		public string LoginID()
		{
			return AdminUser;
		}

		public string ApplicationID()
		{
			// Both the application ID and the session key take the database name from whatever
			// connection the context holds.
			return Connection.Database;
		}

		public string CurrentRole()
		{
			return AdminRole;
		}

		/// <summary>
		/// This member and the others that throw NotSupportedException have no value for this
		/// context, so callers must not rely on them.
		/// </summary>
		public string StagingAreaID()
		{
			throw new NotSupportedException();
		}

		public string SessionId()
		{
			return _sessionId;
		}

		public string SessionKey()
		{
			return _sessionKey;
		}

		public string SessionExpire()
		{
			throw new NotSupportedException();
		}

		public int SessionTZOffset()
		{
			return 0;
		}

		public string LanguageId()
		{
			return _languageId;
		}

		public string NativeLanguageId()
		{
			throw new NotSupportedException();
		}

		public string DefaultLanguagePack()
		{
			return _languagePack;
		}

		public string ServerURL()
		{
			throw new NotSupportedException();
		}

		public string SurveyURL()
		{
			throw new NotSupportedException();
		}

		public SessionPerks SessionPerks()
		{
			throw new NotSupportedException();
		}

		public string SsoLoginId()
		{
			throw new NotSupportedException();
		}

		public string AuthProviderName()
		{
			throw new NotSupportedException();
		}

		public string SsoSessionIndex()
		{
			throw new NotSupportedException();
		}

		public string LanguagePack()
		{
			return _languagePack;
		}

		public bool IsDefaultLanguagePack()
		{
			return true;
		}

		public TimeZoneInfo Timezone()
		{
			throw new NotSupportedException();
		}

		public string TimezoneName()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// No HTTP request stands behind this context, so this returns null and Host() returns an
		/// empty string.
		/// </summary>
		public Microsoft.AspNetCore.Http.HttpContext GetHttpContext() {
            return null;
        }

		public string Host() {
            return string.Empty;
		}
	}
}
