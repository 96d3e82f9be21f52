/*
 * Exposes WCF web endpoints that log users in by password, API key or an existing session key,
 * list a session's roles and switch the role bound to a session. The older endpoints, marked
 * Obsolete, work through HttpContext.Current and an sid cookie. Their role changes all pass
 * through CreateSessionKeyWithRole, which validates the key with GetContext and hands off to the
 * static SetRoleForUserSession. The newer endpoints return response objects that carry a status,
 * roles and a session cookie string. The GET forms report failure through the HTTP status code,
 * while the POST forms report it only in the body. LoginToMobile first checks the client version
 * against bounds from app settings, then reuses LoginWithInvoke and keeps only roles that have
 * mobile workspaces.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text;
using System.Web;

using DataLayer;
using DataLayer.NetMessages;
using DataLayer.Security;
using static DataLayer.Meta;
 
using HEAT.ServiceHelpers.Security;

using MetaDataDefinition.Revisions.R1.ReadOnly;

using SaaS.Shared.Extensions;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using SaaS.WebUI.Context;
using ContextConverter = SaaS.WebUI.Context.ContextConverter;


namespace SaaS.WebUI.ServiceAPI
{
	/// <summary>
	/// The legacy methods read HttpContext.Current, which is only populated when the host enables
	/// ASP.NET compatibility; Allowed permits that without requiring it.
	/// </summary>
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public class SessionManagement : ISessionManagement
	{
		#region fields
		/// <summary>
		/// Shared by every instance; here it only records why a password login produced no session
		/// key.
		/// </summary>
		private static readonly LogAccess _logger = new LogAccess();

		/// <summary>
		/// These are appSettings keys. A missing or empty value is read as "*", which leaves that
		/// side of the version range unbounded.
		/// </summary>
		private const string MobileMinSupportedVersionKey = "MobileMinSupportedVersion";
		private const string MobileMaxSupportedVersionKey = "MobileMaxSupportedVersion";
        #endregion fields

        #region Action methods

        #region TestSessionManagement

        [Obsolete]
        [WebGet(UriTemplate = "/test/{username}")]
		public string TestSessionManagementService(string username)
		{
			// Echoes the argument with a fixed prefix and performs no authentication.
			return "TestService:" + username;
		}

        #endregion

        #region AuthenticateUser

        [Obsolete]
        [WebInvoke(UriTemplate = "/Logon")]
        public string AuthenticateUser(UserLoginInfo userLoginInfo)
		{
			HttpContext context = HttpContext.Current;
			string userName = userLoginInfo.UserName;
			string userPassword = userLoginInfo.UserPassword;
		    string tenantId = userLoginInfo.TenantId;

			// Failure is signalled by an empty SessionKey, and AuthenticationStatus carries the
			// reason that is logged below.
			var tenantDbAuth = AuthenticationUtilities.AuthenticateUserInternal(userName, userPassword, tenantId);

			if (string.IsNullOrEmpty(tenantDbAuth.SessionKey))
			{
				// The status and tenant are wrapped in an Exception so they reach the debug log,
				// while the caller only gets the generic "user not found".
				_logger.LogDebug(
				null, SubSystemID.WEB_UI_SERVICE_SESSION_MANAGEMENT, ServiceManager.Logging.LoggingContext.FromHttpContext(ContextConverter.Convert(context)), new Exception($"SessionKey is null, status = {tenantDbAuth.AuthenticationStatus}\ntenantId = {tenantId}"), null, null);
                throw new HttpException("user not found");
			}

			// With a role, the role-bound key is written to the sid cookie, but the string
			// returned is still the original key from authentication.
			if (!string.IsNullOrEmpty(userLoginInfo.Role))
			{
			    return this.CreateSessionKeyWithRole(tenantId, userLoginInfo.Role, context, tenantDbAuth.SessionKey);
			}
			else
			{
			    var httpContext = ContextConverter.Convert(context);
			    // The sid cookie holds the raw session key and is scoped to the application root
			    // that "~/" resolves to.
			    context.Response.Cookies.Add(ContextConverter.Convert(SecurityHelper.CreateSidCookie(tenantDbAuth.SessionKey, UrlResolver.ResolveUrl(httpContext.Request, "~/"))));
				return tenantDbAuth.SessionKey;
			}
		}

        #endregion

        #region GetRolesForUser

        [Obsolete]
        [WebGet(UriTemplate = "/GetRoles/{username}")]
        public string GetRolesForUser(string username)
		{
			// A missing cookie and a value that SessionKey.Parse rejects both lead to the same
			// error. The parsed key is only used for that check.
			var cookie = ContextConverter.Convert(CookieController.GetCookie(ContextConverter.Convert(HttpContext.Current).Request.Cookies, ContextConst.SidCookie));
			SessionKey sessionKey;
			if (cookie == null || ( sessionKey = SessionKey.Parse(cookie.Value) ) == null )
			{
				throw new HttpException("session cookie not found");
			}

			// GetContext throws if the key fails validation. Role names are joined with commas,
			// for example two roles give "Admin,Analyst", and no roles give an empty string.
			var roles = Authorization.GetCurrentUserRoleNames(GetContext(cookie.Value));
			var rolesString = String.Empty;
			foreach (var nameDisplayPair in roles)
			{
				if (String.IsNullOrEmpty(rolesString))
				{
                    rolesString = nameDisplayPair.Name;
				}
				else
				{
                    rolesString += "," + nameDisplayPair.Name;
				}
			}
			return rolesString;
		}

        #endregion

        #region SetRoleForUserSession

        [Obsolete]
        [WebInvoke(UriTemplate = "/SetRole")]
        public string SetRoleForUserSession(UserRoleInfo rolenames)
		{
			HttpContext context = HttpContext.Current;

			// Runs before the cookie is read, so an empty role list throws
			// InvalidDataContractException even when no session cookie is present.
			var singleRoleName = this.GetSingleRoleName(rolenames);

			var cookie = ContextConverter.Convert(CookieController.GetCookie(ContextConverter.Convert(context).Request.Cookies, ContextConst.SidCookie));
			SessionKey sessionKey;

            if (cookie == null || (sessionKey = SessionKey.Parse(cookie.Value)) == null)
            {
                throw new HttpException("session cookie not found");
            }

			// The tenant is taken from the key stored in the cookie, not from the request.
			return this.CreateSessionKeyWithRole(sessionKey.TenantID, singleRoleName, context, cookie.Value);
		}

        #endregion

        #region GetSessionKey

        [Obsolete]
        [WebGet(UriTemplate = "/SessionKey?username={username}&password={password}&tenantID={tenantID}&role={role}")]
        public string GetSessionKey(string username, string password, string tenantID, string role)
		{
			HttpContext context = HttpContext.Current;

            var httpContext = ContextConverter.Convert(context);
            // Without a tenant ID, the full host name of the client request URL is used as the
            // tenant.
            if (tenantID.IsNullOrEmpty())
            {
                tenantID = UrlResolver.GetClientRequestUrl(httpContext.Request).Host;
            }
			var tenantDbAuth = AuthenticationUtilities.AuthenticateUserInternal(username, password, tenantID);

            if (string.IsNullOrEmpty(tenantDbAuth.SessionKey))
			{
				_logger.LogDebug(
				null, SubSystemID.WEB_UI_SERVICE_SESSION_MANAGEMENT, ServiceManager.Logging.LoggingContext.FromHttpContext(httpContext), new Exception($"SessionKey is null, status = {tenantDbAuth.AuthenticationStatus}\ntenantId = {tenantID}"), null, null);
                throw new HttpException("user not found");
			}

			if (!role.IsNullOrEmpty())
			{
			    // Unlike AuthenticateUser, the no-role branch sets no cookie and only returns the
			    // key.
			    return CreateSessionKeyWithRole(tenantID, role, context, tenantDbAuth.SessionKey);
			}
			else
			{
			    return tenantDbAuth.SessionKey;
			}
		}

        #endregion

        #region GetSessionKeyForRole

        [Obsolete]
        [WebInvoke(UriTemplate = "/SessionKeyForRole?sessionKey={sessionKey}&role={role}")]
        public string GetSessionKeyForRole(string sessionKey, string role)
		{
			var context = HttpContext.Current;

			if (String.IsNullOrEmpty(sessionKey))
			{
				throw new HttpException("session key not found");
			}

			if (role.IsNullOrEmpty())
			{
				throw new HttpException("role not found");
			}

			// The key arrives as Base64 of ASCII text. Input that is not valid Base64 makes
			// Convert.FromBase64String throw a FormatException before any validation happens.
			sessionKey = Encoding.ASCII.GetString(Convert.FromBase64String(sessionKey));
			var parsedSessionKey = SessionKey.Parse(sessionKey);
			if (parsedSessionKey == null)
			{
				throw new HttpException("sessionKey not valid");
			}
			// Returns the decoded key string, not the Base64 form the caller sent.
			return this.CreateSessionKeyWithRole(parsedSessionKey.TenantID, role, context, sessionKey);
		}

        #endregion

        #region GetRoles

        [Obsolete]
        [WebGet(UriTemplate = "/Roles?sessionKey={sessionKey}")]
        public Roles GetRoles(string sessionKey)
		{
			if (sessionKey.IsNullOrEmpty())
			{
				throw new HttpException("session key not found");
			}

			// Unlike GetSessionKeyForRole, the key is not parsed here; validation inside
			// GetContext rejects keys it does not accept.
			sessionKey = Encoding.ASCII.GetString(Convert.FromBase64String(sessionKey));

			var rolesPairs = Authorization.GetCurrentUserRoleNames(GetContext(sessionKey));
			// Copies each name and display-name pair into a Role for the response.
			return new Roles(rolesPairs.Select(nameDisplayPair => new Role
										{ Name = nameDisplayPair.Name, DisplayName = nameDisplayPair.DisplayName }));
		}

        #endregion

        #region CreateSessionKeyWithRole

        [Obsolete]
        private string CreateSessionKeyWithRole(string tenantId, string roleName, HttpContext httpContext, string sessionKey)
		{
		    bool isRoleSet;
            var httpContext2 = ContextConverter.Convert(httpContext);
			var newCookie = ContextConverter.Convert(SecurityHelper.CreateSidCookie(null, UrlResolver.ResolveUrl(httpContext2.Request, "~/")));
            newCookie.Value = SetRoleForUserSession(GetContext(sessionKey), roleName, out isRoleSet).ToString();                    
			httpContext.Response.Cookies.Add(newCookie);
			return sessionKey;
		}

        /// <summary>
        /// isRoleSet becomes true whenever roleName exactly matches the Name of one of the user's
        /// roles, even if that role is already active. A new key is produced only when the role
        /// actually changes; otherwise the context's own key is parsed and returned.
        /// </summary>
        public static SessionKey SetRoleForUserSession(ISessionContext context, string roleName, out bool isRoleSet)
        {
            isRoleSet = false;
            // Validates the key again to get the SessionInfo whose ChangeRole call produces the
            // role-bound key.
            var sessionInfo = Management.ManagementInstance.ValidateSession(context.SessionKey());
            var rolePair = Authorization.GetCurrentUserRolewithURL(context).FirstOrDefault(role => role.Name == roleName);
            if (rolePair != null)
            {
                isRoleSet = true;
                if (sessionInfo.KeyInfo.Role != roleName)
                {
                    sessionInfo.ChangeRole(rolePair.Name, rolePair.SelfServiceRole);
                    return sessionInfo.GetSessionKey();
                }
            }
            return SessionKey.Parse(context.SessionKey());
        }

        [Obsolete]
        private SessionContext GetContext(string sessionKey)
		{
			// A key that ValidateSession does not accept yields null, and this turns it into an
			// HttpException for every caller.
			var sessionInfo = Management.ManagementInstance.ValidateSession(sessionKey);

            if (sessionInfo == null)
            {
                throw new HttpException("sessionKey not valid");
            }
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            // Ties the validated session to the current request, which the role lookups need.
            return new SessionContext(sessionInfo, httpContext);
		}

        [Obsolete]
        private string GetSingleRoleName(UserRoleInfo rolenames)
		{
			if (String.IsNullOrEmpty(rolenames.Roles))
			{
				throw new System.Runtime.Serialization.InvalidDataContractException("no role specified");
			}

			// Only the first entry counts: "Admin,User" gives "Admin", and ",User" gives an empty
			// string.
			return rolenames.Roles.Split(new[] { ',' })[0];
		}
        #endregion
        #endregion

        #region New Methods

        [WebGet(UriTemplate = "Login")]
        public LoginResponse LoginWithGet()
        {
            // The AuthenticateUser extension takes the credentials from the incoming request
            // itself, so this endpoint has no body parameter.
            var authResult = WebOperationContext.Current.IncomingRequest.AuthenticateUser();
            var loginResponse = new LoginResponse { Roles = authResult.Roles, Status = authResult.Status };
            
            // On failure the body still carries Status and Roles, and the response is marked 401
            // Unauthorized.
            if (authResult.Status == HttpAuthStatus.Success)
                loginResponse.SessionCookie = authResult.SessionKey.ToString();
            else
                WebOperationContext.Current.OutgoingResponse.With(r => r.Headers.Set("", "")) // mistake but has to be, twice, because "action";response code "403" overriden to "200". If this work then work with response
                    .With(r => r.StatusCode = System.Net.HttpStatusCode.Unauthorized);

            return loginResponse;
        }

        [WebInvoke(UriTemplate = "Login")]
        public LoginResponse LoginWithInvoke(LoginRequest loginRequest)
		{
		    var response = new LoginResponse();

		    // The connection string from authentication is captured, but the response field is
		    // always set to empty below.
		    var connectionString = string.Empty;
			try
			{
                Roles roles;

                SessionInfo sessionInfo;
                ISessionContext context;
               
				// Calls the overload without a role when none is requested, and the one with a
				// role otherwise.
				response.Status = loginRequest.Role.IsNullOrEmpty() ? 
                    AuthenticationUtilities.AuthenticateUser(loginRequest.Username, loginRequest.Password, loginRequest.TenantID, out roles, out sessionInfo, out context, out connectionString) :
                    AuthenticationUtilities.AuthenticateUser(loginRequest.Username, loginRequest.Password, loginRequest.TenantID, loginRequest.Role, out roles, out sessionInfo, out context, out connectionString);
                
                response.Roles = roles;
                response.ConnectionString = string.Empty;
				// A login with no available roles still receives a session cookie; any other
				// status leaves SessionCookie unset.
				if (response.Status == HttpAuthStatus.Success || response.Status == HttpAuthStatus.NoRolesAvailable)
					response.SessionCookie = sessionInfo.GetSessionKey().ToString();
			}
            catch (Exception e)
            {
                // Any exception, including one from the authentication calls, becomes an Error
                // status with the exception message, and the HTTP status is left unchanged.
                response.Status = HttpAuthStatus.Error;
                response.ErrorMessage = e.Message;
            }

            return response;
		}

        [WebInvoke(UriTemplate = "LoginToMobile")]
		public LoginResponse LoginToMobile(ClientLoginRequest loginRequest)
		{
			// The version is only checked when the client sends one; an omitted or empty version
			// skips the check completely.
			if (!String.IsNullOrEmpty( loginRequest.ClientVersion ))
			{
				HttpAuthStatus validateSupportedVersionStatus = this.ValidateSupportedVersion(loginRequest.ClientVersion);
				if (validateSupportedVersionStatus != HttpAuthStatus.Success)
				{
					return new LoginResponse { Status = validateSupportedVersionStatus };
				}
			}

			// ClientLoginRequest is passed where a LoginRequest is expected, so the same
			// authentication path and error handling apply.
			var response = this.LoginWithInvoke( loginRequest );

		    if (response.Status == HttpAuthStatus.Success && response.Roles != null)
		    {
		        SessionInfo sessionInfo;
		        ISessionContext context;
		        // The session is validated again from the returned cookie string to get a context
		        // for the metadata lookups.
		        response.SessionCookie.ValidateSession(out sessionInfo, out context);
		        var rolesList = new Roles();
		        foreach (var role in response.Roles)
		        {
		            // Keeps only roles whose IRoleWindowOptions metadata lists at least one mobile
		            // workspace. The list can end up empty while the status is still Success.
		            var readOnlyRole = Meta.Readonly.Get<IRoleWindowOptions>(role.Name, context);
		            if (readOnlyRole != null && readOnlyRole.MobileWorkspaces != null && readOnlyRole.MobileWorkspaces.Count > 0)
		            {
		                rolesList.Add(role);
		            }
		        }

		        // This new response copies only status, cookie and filtered roles; ErrorMessage
		        // and ConnectionString are not carried over.
		        return new LoginResponse { Status = response.Status, SessionCookie = response.SessionCookie, Roles = rolesList };
		    }

		    return response;
		}

		private HttpAuthStatus ValidateSupportedVersion( string clientVersion )
		{
			// Dotted versions are compared against the configured min and max. A dot at position 0
			// or no dot sends the string to int.Parse, so "0" gives UpgradeClient, "2" gives
			// DowngradeClient, and non-numeric text throws FormatException.
			if (clientVersion.IndexOf( '.' ) > 0)
			{
				string minSupportedVersion = this.GetMobileConfigurationSupportedVersion( maxVersion: false );
				string maxSupportedVersion = this.GetMobileConfigurationSupportedVersion( maxVersion: true );

				// Below the minimum gives UpgradeClient, and above the maximum gives
				// DowngradeClient; the minimum is checked first.
				if (SessionManagement.CheckClientVersion( clientVersion, minSupportedVersion, checkGreater: false ))
					return HttpAuthStatus.UpgradeClient;
				else if (SessionManagement.CheckClientVersion( clientVersion, maxSupportedVersion, checkGreater: true ))
					return HttpAuthStatus.DowngradeClient;
			}
			else if (int.Parse( clientVersion ) != 1)
				return int.Parse( clientVersion ) < 1 ? HttpAuthStatus.UpgradeClient : HttpAuthStatus.DowngradeClient;

			return HttpAuthStatus.Success;
		}

		private string GetMobileConfigurationSupportedVersion( bool maxVersion )
		{
			var configKey = maxVersion ? SessionManagement.MobileMaxSupportedVersionKey : SessionManagement.MobileMinSupportedVersionKey;
			// Read on each call, so a change to the config value applies to the next login.
			var version = System.Web.Configuration.WebConfigurationManager.AppSettings[configKey];
			if (string.IsNullOrEmpty(version))
			    return "*";
			return version;
		}

		/// <summary>
		/// Normalises a version to four ints. Each "*" part and each missing trailing part becomes
		/// anyValueHolder, so "2.1" with holder 0 gives [2,1,0,0]. More than four parts throw
		/// ArgumentException, and non-numeric parts throw from int.Parse.
		/// </summary>
		private static int[] CreateVersionArray(string strVersion, int anyValueHolder)
		{
			if (string.IsNullOrEmpty(strVersion))
				throw new ArgumentNullException( "strVersion" );

			var versionArray = new int[4];

			string[] strParts;
			if (strVersion == "*")
				strParts = new[] { "*", "*", "*", "*" };
			else
				strParts = strVersion.Split( new[] { '.' } );
			if (strParts.Length > 4)
				throw new ArgumentException( "Invalid version for strVersion argument" );

			int i;
			for (i = 0; i < strParts.Length; i++)
			{
				var strPart = strParts[i];
				var part = 0;
				if (strPart != "*")
					part = int.Parse( strPart );
				else
					part = anyValueHolder;

				versionArray[i] = part;
			}
			for (; i < 4; i++)
				versionArray[i] = anyValueHolder;

			return versionArray;
		}

		private static bool CheckClientVersion( string clientVersion, string boundVersion, bool checkGreater )
		{
			// The wildcard fill keeps unspecified parts from triggering a result. For the max
			// check, with max "3.1": client "3.2" gives [3,2,0,0] against [3,1,Max,Max] and
			// returns true at index 1, while client "3.1" gives [3,1,0,0] and returns false at
			// index 2. For the min check, with min "2.0", client "1.9" gives [1,9,Max,Max] against
			// [2,0,0,0] and returns true.
			var clientVersionArray = SessionManagement.CreateVersionArray( clientVersion, anyValueHolder: checkGreater ? 0 : Int32.MaxValue );
			var boundVersionArray = SessionManagement.CreateVersionArray( boundVersion, anyValueHolder: checkGreater ? Int32.MaxValue : 0 );

			for (var i = 0; i < 4; i++)
			{
				if (checkGreater)
				{
					if (clientVersionArray[i] > boundVersionArray[i])
						return true;
					if (clientVersionArray[i] < boundVersionArray[i])
						return false;
				}
				else
				{
					if (clientVersionArray[i] < boundVersionArray[i])
						return true;
					if (clientVersionArray[i] > boundVersionArray[i])
						return false;
				}
			}

			// Four equal parts count as within the bound, so the result is false.
			return false;
		}

        [WebGet(UriTemplate = "APIKeyLogin")]
        public LoginResponse APIKeyLoginWithGet()
        {
            // The API key is read from the incoming request by the AuthenticateAPIKey extension.
            var authResult = WebOperationContext.Current.IncomingRequest.AuthenticateAPIKey();
            var APIKeyLoginResponse = new LoginResponse { Roles = authResult.Roles, Status = authResult.Status };

            if (authResult.Status == HttpAuthStatus.Success)
                APIKeyLoginResponse.SessionCookie = authResult.SessionKey.ToString();
            else
                WebOperationContext.Current.OutgoingResponse.With(r => r.Headers.Set("", "")) // mistake but has to be, twice, because "action";response code "403" overriden to "200". If this work then work with response
                    .With(r => r.StatusCode = System.Net.HttpStatusCode.Unauthorized);

            return APIKeyLoginResponse;
        }

        [WebInvoke(UriTemplate = "APIKeyLogin")]
        public LoginResponse APIKeyLoginWithInvoke(APIKeyLoginRequest loginRequest)
        {
            var APIKeyLoginResponse = new LoginResponse();

            Roles roles;
            SessionInfo sessionInfo;
            // Roles are returned whatever the status; the session cookie is set only on Success,
            // and failure leaves the HTTP status unchanged.
            APIKeyLoginResponse.Status = AuthenticationUtilities.AuthenticateAPIKey(loginRequest.APIKey, out roles, out sessionInfo);
            APIKeyLoginResponse.Roles = roles;
            
            if (APIKeyLoginResponse.Status == HttpAuthStatus.Success)
                APIKeyLoginResponse.SessionCookie = sessionInfo.GetSessionKey().ToString();

            return APIKeyLoginResponse;
        }

        [WebGet(UriTemplate = "SessionKeyLogin")]
        public LoginResponse SessionKeyLoginWithGet()
        {
            // Authenticates with a session key taken from the incoming request; on success the
            // response echoes that key.
            var authResult = WebOperationContext.Current.IncomingRequest.AuthenticateSessionKey();
            var ssnLoginResponse = new LoginResponse { Roles = authResult.Roles, Status = authResult.Status };
            
            if (authResult.Status == HttpAuthStatus.Success)
                ssnLoginResponse.SessionCookie = authResult.SessionKey.ToString();
            else
                WebOperationContext.Current.OutgoingResponse.With(r => r.Headers.Set("", "")) // mistake but has to be, twice, because "action";response code "403" overriden to "200". If this work then work with response
                    .With(r => r.StatusCode = System.Net.HttpStatusCode.Unauthorized);
            

            return ssnLoginResponse;
        }

        [WebInvoke(UriTemplate = "SessionKeyLogin")]
        public LoginResponse SessionKeyLoginWithInvoke(SessionKeyLoginRequest loginRequest)
        {
            var ssnLoginResponse = new LoginResponse();

            Roles roles;
            SessionInfo sessionInfo;
            // On success the cookie returned is regenerated from the validated SessionInfo rather
            // than copied from the request.
            ssnLoginResponse.Status = SessionKeyStringExtensions.ValidateSession(loginRequest.SessionCookie, out roles, out sessionInfo);
            ssnLoginResponse.Roles = roles;

            if (ssnLoginResponse.Status == HttpAuthStatus.Success)
                ssnLoginResponse.SessionCookie = sessionInfo.GetSessionKey().ToString();

            return ssnLoginResponse;
        }

        [WebGet(UriTemplate = "Roles")]
        public RolesResponse GetRolesWithGet()
        {
            var authResult = WebOperationContext.Current.IncomingRequest.AuthenticateSessionKey();
            
            var getRolesResponse = new RolesResponse();
            getRolesResponse.Roles = authResult.Roles;
            getRolesResponse.Status = authResult.Status;
            

            // A failure here gives 403 Forbidden, while the login GET endpoints use 401; the roles
            // and status are still returned in the body.
            if (authResult.Status != HttpAuthStatus.Success)
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;

            return getRolesResponse;
        }
      
        [WebInvoke(UriTemplate = "Roles")]
        public RolesResponse GetRolesWithInvoke(RolesRequest rolesRequest)
        {
            var getRolesResponse = new RolesResponse();

            Roles roles;
            // The status is reported only in the body; the HTTP status is not changed on failure.
            getRolesResponse.Status = SessionKeyStringExtensions.ValidateSession(rolesRequest.SessionCookie, out roles);
            getRolesResponse.Roles = roles;
            return getRolesResponse;
        }

        [WebGet(UriTemplate = "Role")]
        public RoleResponse SetRoleWithGet()
        {
            // Takes no role and changes nothing; it only authenticates the request's session key
            // and returns it on success.
            var authResult = WebOperationContext.Current.IncomingRequest.AuthenticateSessionKey();
            var setRoleResponse = new RoleResponse { Status = authResult.Status };
            
            
            if (authResult.Status == HttpAuthStatus.Success)
                setRoleResponse.SessionCookie = authResult.SessionKey.ToString();
            else
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;

            return setRoleResponse;
        }

        [WebInvoke(UriTemplate = "Role")]
       public RoleResponse SetRoleWithInvoke(RoleRequest roleRequest)
        {
            var setRoleResponse = new RoleResponse();

            SessionInfo sessionInfo;
            // Validates the cookie and applies the requested role. On success it returns the
            // resulting key and a CSRF token for that session; on failure neither field is set.
            setRoleResponse.Status = SessionKeyStringExtensions.ValidateSession(roleRequest.SessionCookie, roleRequest.Role, out sessionInfo);

            if (setRoleResponse.Status == HttpAuthStatus.Success)
            {
                setRoleResponse.SessionCookie = sessionInfo.GetSessionKey().ToString();
                setRoleResponse.SessionSecurityToken = SecurityController.GetSessionCsrfTokenString(sessionInfo);
            }

            return setRoleResponse;
        }
        #endregion
    }
}
