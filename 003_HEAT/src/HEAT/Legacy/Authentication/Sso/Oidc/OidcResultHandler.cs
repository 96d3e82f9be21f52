/*
 * Handles the OpenID Connect authorization-code callback for single sign-on by plugging overrides
 * into the shared base result handler. It reads the code and state from the query and exchanges
 * the code at the provider's token URL, either with the client secret or with a client assertion
 * signed by the primary certificate. It then decodes the returned id_token to pick an external
 * login id and checks the token's signature against RSA keys built from the provider's JWK URL,
 * refetching once when cached keys fail. Provisioning data comes from the token's name claims or,
 * failing that, from the provider's profile endpoint. All outbound HTTP goes through
 * ProcessResponse, whose certificate checking is controlled by an app setting.
 */
using FastMember;
using ServiceManager.CryptoFactory;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Web;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DataLayer.Security.Sso;
using JsonReadWrite;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SaaS.WebUI;
using ServiceManager;
using HEAT.Cache;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Utils;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.Legacy.Authentication.Sso.Oidc
{
	/// <summary>
	/// Base generic arguments tie the pipeline together: ReceiveResponse yields the OidcResponse,
	/// PopulateAuthAssertion turns it into an OidcAssertion, and ValidateResponse and
	/// GetAutoProvisioningInfo consume that assertion together with the provider record.
	/// </summary>
	public class OidcResultHandler : BaseAuthenticationResultHandler<OidcResponse, OidcAssertion, OidcProviderRecord>
	{
		/// <summary>
		/// Claim names that PopulateAuthAssertion and GetAutoProvisioningInfo look up; those
		/// methods repeat the same text as literals.
		/// </summary>
		private const string EmailClaim = "email";

		private const string PreferredUserNameClaim = "preferred_username";

		private const string UpnClaim = "upn";

		private const string FirstNameClaim = "given_name";

		private const string LastNameClaim = "family_name";

		/// <summary>
		/// Static, so it is shared by every handler instance; each certificate lookup adds one
		/// object per tenant id.
		/// </summary>
		private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();

		public OidcResultHandler(ISsoResponseServerActions serverActions)
			: base(ExternalAuthenticationType.Oidc, serverActions)
		{
		}

		/// <summary>
		/// Returns null when the query has no code or an empty one, so there is nothing to
		/// exchange; otherwise the "state" value is carried along as RelayState for the auth state
		/// cookie.
		/// </summary>
		protected override OidcResponse ReceiveResponse(HttpContext context)
		{
			string value = context.Request.Query["code"];
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}
			return new OidcResponse
			{
				Code = value,
				RelayState = context.Request.Query["state"]
			};
		}

		/// <summary>
		/// Requires a provider record, because the token URL, client id and secret all come from
		/// it. The login id is taken from the first claim present in the order email,
		/// preferred_username, upn, sub. Only a real email claim counts as an email.
		/// </summary>
		protected override OidcAssertion PopulateAuthAssertion(OidcResponse authResponse, OidcAssertion prePopulatedAssertion, OidcProviderRecord providerInfo, SsoLoginParameters p, HttpContext context)
		{
			if (providerInfo == null)
			{
				throw new InvalidOperationException("Auth provider must be determined for the Oidc response");
			}
			// Makes the network call that exchanges the code; the id_token in the reply is decoded
			// below without checking its signature, which happens later in ValidateResponse.
			UserInfoResponse userInfo = GetUserInfoFromCode(authResponse, providerInfo, context);
			JwtSecurityToken jwtSecurityToken = new JwtSecurityToken(userInfo.id_token);
			Log.LogDebug("Extracted JWT token", jwtSecurityToken.ToString());
			bool hasEmail = true;
			object lastNameValue;
			if (!jwtSecurityToken.Payload.TryGetValue("email", out var value))
			{
				// When preferred_username or upn is used instead of email, hasEmail is still
				// cleared, so names are not taken from this token.
				if (!jwtSecurityToken.Payload.TryGetValue("preferred_username", out value) && !jwtSecurityToken.Payload.TryGetValue("upn", out value))
				{
					value = jwtSecurityToken.Payload.Sub;
					Log.LogDebug("Receiving External Login", "Use Sub as external login as e-mail is not available at this step.");
				}
				hasEmail = false;
			}
			// Convert.ToString turns a missing sub (null) into an empty string, which the check
			// below rejects.
			string externalLogin = Convert.ToString(value);
			Log.LogDebug("Receiving External Login", externalLogin);
			if (string.IsNullOrEmpty(externalLogin))
			{
				throw new InvalidOperationException("Failed to retrieve external login: no 'email' or 'sub' claims issued.");
			}
			AutoProvisioningInfo immediateProvisioningInfo = null;
			// Immediate provisioning needs all three: the email claim plus both given_name and
			// family_name; `value` is reused here to hold the first name.
			if (hasEmail && jwtSecurityToken.Payload.TryGetValue("given_name", out value) && jwtSecurityToken.Payload.TryGetValue("family_name", out lastNameValue))
			{
				Log.LogDebug("Initial request processing", "Found immediate auto-provisioning info.");
				immediateProvisioningInfo = new AutoProvisioningInfo
				{
					Email = externalLogin,
					FirstName = Convert.ToString(value),
					LastName = Convert.ToString(lastNameValue)
				};
			}
			// The state cookie holding the id_token is written only in the client-assertion flow,
			// that is, when the provider has no client secret.
			if (string.IsNullOrEmpty(providerInfo.OIDCClientSecret))
			{
				CommonUtils.CreateOidcAuthStateCookie(p, authResponse.RelayState, userInfo.id_token, context);
			}
			return new OidcAssertion
			{
				ExternalLoginId = externalLogin,
				IdToken = userInfo.id_token,
				AccessToken = userInfo.access_token,
				ImmediateProvisioningInfo = immediateProvisioningInfo
			};
		}

		/// <summary>
		/// Picks the exchange by whether a client secret is set. Empty secret means a
		/// certificate-signed client assertion; a secret means a form post that includes it. Both
		/// reply with token endpoint JSON mapped onto UserInfoResponse.
		/// </summary>
		private UserInfoResponse GetUserInfoFromCode(OidcResponse authResponse, OidcProviderRecord providerInfo, HttpContext context)
		{
			string responseText = string.IsNullOrEmpty(providerInfo.OIDCClientSecret) ? GetUserDataUsingAuthenticationFlow(providerInfo.OIDCTokenUrl, authResponse.Code, providerInfo.OIDCClientId, Log) : GetUserDataUsingImplicitFlow(providerInfo.OIDCTokenUrl, authResponse, providerInfo, Log, context);
			return JsonConvert.DeserializeObject<UserInfoResponse>(responseText);
		}

		protected override bool ValidateResponse(OidcResponse authResponse, OidcAssertion assertion, OidcProviderRecord providerInfo)
		{
			return ValidateResponseInternal(authResponse, assertion, providerInfo);
		}

		/// <summary>
		/// Without a certificate URL the signature is not checked: an error is logged and the
		/// response is accepted. Otherwise keys come from cache or the JWK URL. A failure with
		/// cached keys deletes the cache entry and retries once with freshly downloaded keys.
		/// </summary>
		private bool ValidateResponseInternal(OidcResponse authResponse, OidcAssertion assertion, OidcProviderRecord providerInfo)
		{
			if (string.IsNullOrEmpty(providerInfo.OidcCertificateUrl))
			{
				Log.LogError(null, "Verify signature", "Not verified: certificate not specified.");
				return true;
			}
			Log.LogDebug("Signature verification", "Retrieving public keys");
			bool fromCache;
			IEnumerable<SecurityToken> certificates = GetCertificates(providerInfo, TenantId, out fromCache);
			if (fromCache)
			{
				Log.LogDebug("Retrieving public keys", "Retrieved from cache");
			}
			bool isValid = ValidateIdToken(assertion.IdToken, providerInfo, certificates);
			if (!isValid && fromCache)
			{
				Log.LogDebug("Singnature verification", "Retrieving up-to-date keys for verification");
				HeatCacheKey key = CreateCertificateCacheKey(providerInfo);
				HeatCacheController.Cache.Delete(key.ToString());
				IEnumerable<SecurityToken> refreshedCertificates = GetCertificates(providerInfo, TenantId, out fromCache);
				if (fromCache)
				{
					// After the delete, the lookup must miss the cache; a hit here means the entry
					// was not removed, and the code stops instead of looping.
					throw new InvalidOperationException("Certificates are not expected to be in cache here.");
				}
				isValid = ValidateIdToken(assertion.IdToken, providerInfo, refreshedCertificates);
			}
			return isValid;
		}

		/// <summary>
		/// Returns false rather than throwing on every failure. That covers a missing kid header,
		/// no key or several keys with that id, and any exception from token validation. The
		/// audience must equal the client id, and the issuer is checked only when one is
		/// configured.
		/// </summary>
		private bool ValidateIdToken(string tokenString, OidcProviderRecord providerInfo, IEnumerable<SecurityToken> certificates)
		{
			JwtSecurityToken jwtSecurityToken = new JwtSecurityToken(tokenString);
			if (!jwtSecurityToken.Header.Keys.Contains("kid"))
			{
				Log.LogDebug("Signature verification", "Token has no certificate id specified.");
				return false;
			}
			string tokenKeyId = jwtSecurityToken.Header["kid"].ToString();
			SecurityToken securityToken = null;
			try
			{
				// Single throws InvalidOperationException for both zero and multiple matches, and
				// the catch below turns either into false. Ids match regardless of case, so a kid
				// of "AB12" finds a key with id "ab12".
				securityToken = certificates.Where((SecurityToken c) => string.Compare(c.Id, tokenKeyId, StringComparison.InvariantCultureIgnoreCase) == 0).Single();
			}
			catch (InvalidOperationException)
			{
				Log.LogDebug("Signature verification", "Required provider certificate was not found.");
				return false;
			}
			List<SecurityKey> keys = new List<SecurityKey>();
			keys.Add(securityToken.SigningKey);
			TokenValidationParameters tokenValidationParameters = new TokenValidationParameters();
			tokenValidationParameters.ValidateIssuer = !string.IsNullOrWhiteSpace(providerInfo.OidcCertificateIssuer);
			tokenValidationParameters.ValidAudience = providerInfo.OIDCClientId;
			tokenValidationParameters.IssuerSigningKeys = keys;
			tokenValidationParameters.ValidateIssuerSigningKey = true;
			tokenValidationParameters.RequireSignedTokens = true;
			// The resolver ignores the token's own key hints and always hands back the single key
			// chosen by kid above.
			tokenValidationParameters.IssuerSigningKeyResolver = (string s, SecurityToken securityTokenInner, string identifier, TokenValidationParameters parameters) => keys;
			TokenValidationParameters validationParameters = tokenValidationParameters;
			if (validationParameters.ValidateIssuer)
			{
				validationParameters.ValidIssuer = providerInfo.OidcCertificateIssuer;
			}
			else
			{
				Log.LogDebug("Signature verification", "Issuer is not verified as one is not supplied for Auth Provider");
			}
			ClaimsPrincipal claimsPrincipal = null;
			try
			{
				// Lifetime, audience, issuer (when enabled) and signature are all enforced inside
				// ValidateToken; any failure surfaces as an exception logged below.
				claimsPrincipal = new JwtSecurityTokenHandler().ValidateToken(jwtSecurityToken.RawData, validationParameters, out var _);
			}
			catch (Exception exception)
			{
				Log.LogError(exception, "Signature Verification", exception.Message);
			}
			if (claimsPrincipal != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Looks up the RSA keys under the provider's cache key. On a miss it downloads them from
		/// the certificate URL and reports fromCache as false, which lets the caller decide whether
		/// a retry can help.
		/// </summary>
		private IEnumerable<SecurityToken> GetCertificates(OidcProviderRecord providerInfo, string tenantId, out bool fromCache)
		{
			bool cached = true;
			HeatCacheKey certificateCacheKey = CreateCertificateCacheKey(providerInfo);
			tenantSyncObject.GetOrAdd(TenantId, (string k) => new object());
			IEnumerable<SecurityToken> value = HeatCacheController.Cache.GetValue<IEnumerable<SecurityToken>>(certificateCacheKey);
			if (value == null)
			{
				cached = false;
				fromCache = cached;
				return GetCertificatesFromJwkUrl(providerInfo.OidcCertificateUrl);
			}
			fromCache = cached;
			return value;
		}

		private HeatCacheKey CreateCertificateCacheKey(OidcProviderRecord providerInfo)
		{
			// The key is built from tenant, record type, the "Certificates" label and provider
			// name, so each provider of each tenant has its own entry. The X509 variant uses a
			// different label.
			return new HeatCacheKey(HeatCacheItemType.Auth, TenantId, typeof(OidcProviderRecord).Name, "Certificates", providerInfo.Name);
		}

		/// <summary>
		/// Same flow as ValidateResponseInternal but with PEM certificates keyed by thumbprint. An
		/// empty certificate set fails validation up front instead of calling the validator.
		/// </summary>
		private bool ValidateResponseUsingX509(OidcResponse authResponse, OidcAssertion assertion, OidcProviderRecord providerInfo)
		{
			if (string.IsNullOrEmpty(providerInfo.OidcCertificateUrl))
			{
				Log.LogError(null, "Verify signature", "Not verified: certificate not specified.");
				return true;
			}
			Log.LogDebug("Signature verification", "Retrieving public keys");
			bool fromCache;
			Dictionary<string, X509Certificate2> certificates = GetCertificatesX509(providerInfo, TenantId, out fromCache);
			if (fromCache)
			{
				Log.LogDebug("Retrieving public keys", "Retrieved from cache");
			}
			bool isValid = certificates.Count > 0 && ValidateIdTokenUsingX509(assertion.IdToken, providerInfo, certificates);
			if (!isValid && fromCache)
			{
				Log.LogDebug("Singnature verification", "Retrieving up-to-date keys for verification");
				HeatCacheKey key = CreateCertificateCacheKey(providerInfo);
				HeatCacheController.Cache.Delete(key.ToString());
				certificates = GetCertificatesX509(providerInfo, TenantId, out fromCache);
				if (fromCache)
				{
					throw new InvalidOperationException("Certificates are not expected to be in cache here.");
				}
				isValid = ValidateIdTokenUsingX509(assertion.IdToken, providerInfo, certificates);
			}
			return isValid;
		}

		/// <summary>
		/// Uses the same audience and issuer rules as ValidateIdToken. Exceptions from validation
		/// are collected and logged only when no principal was produced, and the result is false.
		/// </summary>
		private bool ValidateIdTokenUsingX509(string idToken, OidcProviderRecord providerInfo, Dictionary<string, X509Certificate2> certificates)
		{
			JwtSecurityToken jwtSecurityToken = new JwtSecurityToken(idToken);
			JwtSecurityTokenHandler jwtSecurityTokenHandler = new JwtSecurityTokenHandler();
			List<Exception> errors = new List<Exception>();
			TokenValidationParameters tokenValidationParameters = new TokenValidationParameters();
			tokenValidationParameters.ValidAudience = providerInfo.OIDCClientId;
			tokenValidationParameters.ValidateIssuer = !string.IsNullOrEmpty(providerInfo.OidcCertificateIssuer);
			if (tokenValidationParameters.ValidateIssuer)
			{
				tokenValidationParameters.ValidIssuer = providerInfo.OidcCertificateIssuer;
			}
			else
			{
				Log.LogDebug("Signature verification", "Issuer is not verified as one is not supplied for Auth Provider");
			}
			tokenValidationParameters.ValidateIssuerSigningKey = true;
			tokenValidationParameters.RequireSignedTokens = true;
			tokenValidationParameters.IssuerSigningKeyResolver = (string s, SecurityToken securityTokenInner, string identifier, TokenValidationParameters parameters) => new SecurityKey[] { identifier.Select((char x) => certificates.ContainsKey(x.ToString().ToUpper()) ? new X509SecurityKey(certificates[x.ToString().ToUpper()]) : null).First((X509SecurityKey x) => x != null) };
			ClaimsPrincipal claimsPrincipal = null;
			try
			{
				claimsPrincipal = jwtSecurityTokenHandler.ValidateToken(jwtSecurityToken.RawData, tokenValidationParameters, out var _);
			}
			catch (Exception error)
			{
				if (errors == null)
				{
					errors = new List<Exception>();
				}
				errors.Add(error);
			}
			if (claimsPrincipal != null)
			{
				return true;
			}
			foreach (Exception error in errors)
			{
				Log.LogError(error, "Signature Verification", error.Message);
			}
			return false;
		}

		/// <summary>
		/// Mirrors GetCertificates for the thumbprint dictionary, using the "Certificatesx509"
		/// cache key and the PEM download on a miss.
		/// </summary>
		private Dictionary<string, X509Certificate2> GetCertificatesX509(OidcProviderRecord providerInfo, string tenantId, out bool fromCache)
		{
			bool cached = true;
			HeatCacheKey certificateCacheKey = CreateCertificateX509CacheKey(providerInfo);
			tenantSyncObject.GetOrAdd(TenantId, (string k) => new object());
			Dictionary<string, X509Certificate2> value = HeatCacheController.Cache.GetValue<Dictionary<string, X509Certificate2>>(certificateCacheKey);
			if (value == null)
			{
				cached = false;
				fromCache = cached;
				return GetCertificatesx509FromJwkUrl(providerInfo.OidcCertificateUrl);
			}
			fromCache = cached;
			return value;
		}

		private HeatCacheKey CreateCertificateX509CacheKey(OidcProviderRecord providerInfo)
		{
			return new HeatCacheKey(HeatCacheItemType.Auth, TenantId, typeof(OidcProviderRecord).Name, "Certificatesx509", providerInfo.Name);
		}

		/// <summary>
		/// Parses the JWK set JSON. Each key's base64url modulus (n) and exponent (e) become RSA
		/// parameters, and the resulting token carries the key's kid as its Id. ValidateIdToken
		/// matches the token header's kid against that Id.
		/// </summary>
		private IEnumerable<SecurityToken> GetCertificatesFromJwkUrl(string url)
		{
			GoogleCertificateResponse googleCertificateResponse = JsonConvert.DeserializeObject<GoogleCertificateResponse>(IssueHttpGet(url, Log));
			List<SecurityToken> list = new List<SecurityToken>();
			foreach (GooglePublicKey key in googleCertificateResponse.keys)
			{
				RSA rsa = Factory.CreateRsa();
				RSAParameters parameters = default(RSAParameters);
				parameters.Modulus = Base64UrlDecode(key.n);
				parameters.Exponent = Base64UrlDecode(key.e);
				rsa.ImportParameters(parameters);
				list.Add(new RsaSecurityToken(rsa, key.kid));
			}
			return list;
		}

		/// <summary>
		/// The response is JSON whose PEM values contain escaped "\n" sequences, so the markers are
		/// searched for with a literal backslash-n. The matches are then turned into real newlines
		/// before being parsed as certificates.
		/// </summary>
		private Dictionary<string, X509Certificate2> GetCertificatesx509FromJwkUrl(string url)
		{
			Dictionary<string, X509Certificate2> dictionary = new Dictionary<string, X509Certificate2>(2);
			// Splitting on ':' gives one piece per JSON name/value boundary, so each certificate
			// string lands in its own piece.
			string[] parts = IssueHttpGet(url, Log).Split(':');
			UTF8Encoding encoding = new UTF8Encoding();
			for (int i = 0; i < parts.Length; i++)
			{
				if (parts[i].IndexOf("-----BEGIN CERTIFICATE-----\\n") > 0)
				{
					int startIndex = parts[i].IndexOf("-----BEGIN CERTIFICATE-----\\n");
					int endIndex = parts[i].IndexOf("\\n-----END CERTIFICATE-----\\n") + "\\n-----END CERTIFICATE-----\\n".Length;
					X509Certificate2 certificate = new X509Certificate2(encoding.GetBytes(parts[i].Substring(startIndex, endIndex).Replace("\\n", "\n")));
					// Dictionary.Add throws if two pieces yield the same thumbprint.
					dictionary.Add(certificate.Thumbprint, certificate);
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Prefers the names already taken from the id_token. Otherwise it calls the profile URL
		/// with the access token both as a query parameter and as a Bearer header. A missing email
		/// falls back to the external login id, and missing names fall back to the email's local
		/// part.
		/// </summary>
		protected override AutoProvisioningInfo GetAutoProvisioningInfo(OidcAssertion authAssertion, OidcProviderRecord providerInfo)
		{
			if (authAssertion.ImmediateProvisioningInfo != null)
			{
				return authAssertion.ImmediateProvisioningInfo;
			}
			HttpWebRequest httpWebRequest = CreateGetRequest(providerInfo.OidcProfileUrl, "access_token", authAssertion.AccessToken);
			httpWebRequest.Headers.Add("Authorization", $"Bearer {authAssertion.AccessToken}");
			Log.LogDebug("Issuing GET request", providerInfo.OidcProfileUrl);
			string jsonString = ProcessResponse(httpWebRequest, Log);
			Dictionary<string, object> profile = JsonObject.JsonToDictionary(jsonString);
			string email = GetDictStringValue(profile, "email", null, false);
			if (string.IsNullOrEmpty(email))
			{
				email = authAssertion.ExternalLoginId;
			}
			int atIndex = email.IndexOf('@');
			string userName = atIndex >= 0 ? email.Substring(0, atIndex) : email;
			// If userName is empty (an email beginning with '@') and the claim is missing,
			// GetDictStringValue throws, because an empty default counts as no default.
			string firstName = GetDictStringValue(profile, "given_name", userName);
			string lastName = GetDictStringValue(profile, "family_name", userName);
			return new AutoProvisioningInfo
			{
				Email = email,
				FirstName = firstName,
				LastName = lastName
			};
		}

		/// <summary>
		/// A missing key returns defaultValue unless throwError is set and the default is null or
		/// empty, in which case an ArgumentException is thrown. A present key is converted with
		/// Convert.ToString, so a stored null becomes an empty string.
		/// </summary>
		private static string GetDictStringValue(IDictionary<string, object> dict, string key, string defaultValue = null, bool throwError = true)
		{
			if (!dict.TryGetValue(key, out var value))
			{
				if (throwError && string.IsNullOrEmpty(defaultValue))
				{
					throw new ArgumentException($"Value is missing for '{key}'");
				}
				return defaultValue;
			}
			return Convert.ToString(value);
		}

		/// <summary>
		/// A callback without a code is answered by redirecting to the login's return URL.
		/// </summary>
		protected override string ProcessEmptyAuthResponse(ISsoAuthResponse authResponse, SsoLoginParameters p, HttpContext context)
		{
			return RedirectOnBlankResponse(p.ReturnUrl, context, null);
		}

		/// <summary>
		/// Posts the code, client id and client secret as a form. redirect_uri is rebuilt from the
		/// current request and must match the one sent in the authorization request, as OAuth
		/// requires. The logged copy masks the secret as "***".
		/// </summary>
		private string GetUserDataUsingImplicitFlow(string serviceFullUrl, OidcResponse authResponse, OidcProviderRecord providerInfo, ISsoLogger logger, HttpContext context)
		{
			string redirectUrl = UrlResolver.ResolveServerUrl(context.Request, SsoAuthenticationConfiguration.OidcAuthResultHandler);
			string requestBody = $"code={FormEncode(authResponse.Code)}&client_id={FormEncode(providerInfo.OIDCClientId)}&client_secret={FormEncode(providerInfo.OIDCClientSecret)}&grant_type=authorization_code&redirect_uri={FormEncode(redirectUrl)}";
			string loggedBody = $"code={authResponse.Code}&client_id={providerInfo.OIDCClientId}&client_secret=***&grant_type=authorization_code&redirect_uri={redirectUrl}";
			Log.LogDebug("Determine External Login", "Exchanging temporary code for user e-mail.");
			// Each parameter goes on its own log line by replacing '&' with an ampersand plus line
			// break, and only at the detailed log level.
			Log.LogDebug("Determine External Login", loggedBody.Replace("&", "&\r\n"), ClientLogDetailType.Detailed);
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serviceFullUrl);
			string format = "{0} {1}\r\nContent-Type: {2}\r\n\r\n{3}";
			string contentType = "application/x-www-form-urlencoded";
			httpWebRequest.ContentType = contentType;
			string method = "POST";
			httpWebRequest.Method = method;
			logger.LogDebug("Issuing POST request", string.Format(format, method, serviceFullUrl, contentType, loggedBody), ClientLogDetailType.Detailed);
			// The body must be written and the stream closed before ProcessResponse calls
			// GetResponse.
			using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
			{
				streamWriter.Write(requestBody);
			}
			return ProcessResponse(httpWebRequest, logger);
		}

		/// <summary>
		/// Null becomes an empty value instead of throwing; Uri.EscapeDataString percent-encodes
		/// reserved characters such as '&amp;' and '=' so they cannot split the form.
		/// </summary>
		private static string FormEncode(string value)
		{
			return value == null ? string.Empty : Uri.EscapeDataString(value);
		}

		/// <summary>
		/// Authenticates to the token endpoint with a client assertion: a JWT signed by the primary
		/// certificate whose issuer and subject are the client id and whose audience is the token
		/// URL. It expires 300 seconds from now; if the current epoch time is N seconds, exp is N +
		/// 300.
		/// </summary>
		private string GetUserDataUsingAuthenticationFlow(string serviceFullUrl, string code, string clientId, ISsoLogger logger)
		{
			string format = "Token request\r\n            ClientId: {0}\r\n            Url: {1}";
			X509Certificate2 certificate = CommonUtils.LoadCachedPrimaryCertificate();
			if (certificate == null)
			{
				throw new InvalidOperationException("Failed to retrieve user data: primary certificate could not be loaded.");
			}
			JwtHeader header = new JwtHeader(new X509SigningCredentials(certificate));
			JwtPayload payload = new JwtPayload
			{
				{ "iss", clientId },
				{ "sub", clientId },
				{ "aud", serviceFullUrl },
				{ "jti", Guid.NewGuid().ToString("N") },
				{
					"exp",
					(int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 300
				}
			};
			JwtSecurityToken securityToken = new JwtSecurityToken(header, payload);
			string clientAssertion = new JwtSecurityTokenHandler().WriteToken(securityToken);
			logger.LogDebug("Issuing POST request", string.Format(format, clientId, serviceFullUrl), ClientLogDetailType.Detailed);
			using (WebClient webClient = new WebClient())
			{
				NameValueCollection parameters = new NameValueCollection();
				string assertionType = HttpUtility.HtmlEncode("urn:ietf:params:oauth:client-assertion-type:jwt-bearer");
				parameters["client_assertion"] = clientAssertion;
				parameters["client_assertion_type"] = assertionType;
				parameters["code"] = code;
				parameters["grant_type"] = "authorization_code";
				byte[] bytes = webClient.UploadValues(serviceFullUrl, "POST", parameters);
				// The reply bytes are decoded as ASCII, so any non-ASCII characters in the JSON
				// become '?'.
				return Encoding.ASCII.GetString(bytes);
			}
		}

		/// <summary>
		/// Certificate checking stays on unless the EnableOidcCertificateValidation setting is
		/// present and parses as false; text that is not "true" or "false" makes Convert.ToBoolean
		/// throw. When checking is off, a per-request callback accepts any server certificate and
		/// logs its serial number.
		/// </summary>
		private static string ProcessResponse(HttpWebRequest request, ISsoLogger logger)
		{
			bool validateCertificate = true;
			string value = ConfigurationManager.AppSettings.Get("EnableOidcCertificateValidation");
			if (!string.IsNullOrEmpty(value))
			{
				validateCertificate = Convert.ToBoolean(value);
			}
			if (!validateCertificate)
			{
				request.ServerCertificateValidationCallback = (object _, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
				{
					logger.LogDebug("SSL validation", "Remote certificate '{0}' is not trusted", certificate.GetSerialNumberString());
					return true;
				};
			}
			try
			{
				using (WebResponse webResponse = request.GetResponse())
				{
					string responseText = ReadResponse(webResponse);
					logger.LogDebug("Receiving Response", responseText);
					return responseText;
				}
			}
			catch (WebException ex)
			{
				logger.LogDebug("Error receiving response", ex.Message);
				if (!validateCertificate)
				{
					if (ex.Response != null)
					{
						string details = ReadResponse(ex.Response);
						logger.LogDebug("Response details", details);
					}
				}
				else if (ex.Response != null)
				{
					string details = ReadResponse(ex.Response);
					logger.LogDebug("Response details", details);
				}
				throw;
			}
			finally
			{
				// Removes the per-request callback after the call, whether it succeeded or failed.
				if (!validateCertificate)
				{
					request.ServerCertificateValidationCallback = null;
				}
			}
		}

		/// <summary>
		/// Reads the whole response body as text; the stream is disposed when done.
		/// </summary>
		private static string ReadResponse(WebResponse response)
		{
			using (Stream responseStream = response.GetResponseStream())
			{
				return new StreamReader(responseStream).ReadToEnd();
			}
		}

		/// <summary>
		/// Builds the GET URL from the optional name/value pairs and returns the body text. Errors
		/// propagate from ProcessResponse.
		/// </summary>
		private static string IssueHttpGet(string url, ISsoLogger logger, params string[] parametersAndValues)
		{
			HttpWebRequest httpWebRequest = CreateGetRequest(url, parametersAndValues);
			logger.LogDebug($"Issuing {httpWebRequest.Method} request", httpWebRequest.RequestUri.ToString());
			return ProcessResponse(httpWebRequest, logger);
		}

		/// <summary>
		/// Arguments alternate name, value, name, value. Example: ("access_token", "abc") appends
		/// "?access_token=abc&amp;" to the URL. Values are appended as given, without escaping.
		/// </summary>
		private static HttpWebRequest CreateGetRequest(string url, params string[] parametersAndValues)
		{
			if (parametersAndValues.Length != 0)
			{
				StringBuilder stringBuilder = new StringBuilder(100);
				stringBuilder.Append("?");
				bool isName = true;
				foreach (string value in parametersAndValues)
				{
					stringBuilder.Append(value);
					if (isName)
					{
						stringBuilder.Append('=');
					}
					else
					{
						stringBuilder.Append('&');
					}
					isName = !isName;
				}
				url += stringBuilder.ToString();
			}
			return (HttpWebRequest)WebRequest.Create(url);
		}

		/// <summary>
		/// Converts base64url back to standard base64: '-' becomes '+', '_' becomes '/', and
		/// padding is restored. Example: a 22-character string has remainder 2 and gets "==",
		/// making 24. A remainder of 1 cannot come from valid base64url and throws.
		/// </summary>
		private static byte[] Base64UrlDecode(string arg)
		{
			string text = arg;
			text = text.Replace('-', '+');
			text = text.Replace('_', '/');
			switch (text.Length % 4)
			{
				case 0:
					break;
				case 2:
					text += "==";
					break;
				case 3:
					text += "=";
					break;
				default:
					throw new Exception("Illegal base64url string!");
			}
			return Convert.FromBase64String(text);
		}

		/// <summary>
		/// Property names match the token endpoint's snake_case JSON fields so JsonConvert fills
		/// them without attributes.
		/// </summary>
		public class UserInfoResponse
		{
			public string access_token { get; set; }

			public string token_type { get; set; }

			public int expires_in { get; set; }

			public string id_token { get; set; }
		}

		/// <summary>
		/// Initialized to an empty list, but a JSON "keys": null would still replace it with null.
		/// </summary>
		public class GoogleCertificateResponse
		{
			public List<GooglePublicKey> keys = new List<GooglePublicKey>();
		}

		/// <summary>
		/// JWK fields; the shown code reads only kid, n and e.
		/// </summary>
		public class GooglePublicKey
		{
			public string kty;

			public string alg;

			public string use;

			public string kid;

			public string n;

			public string e;
		}

		/// <summary>
		/// Named copies of the PEM markers, the expected certificate count (also the dictionary's
		/// starting capacity) and the header field name used as literals above.
		/// </summary>
		private static class GoogleCertResponseConsts
		{
			public const string BeginCert = "-----BEGIN CERTIFICATE-----\\n";

			public const string EndCert = "\\n-----END CERTIFICATE-----\\n";

			public const int CertificatesNumber = 2;

			public const string TokenKeyIdName = "kid";
		}
	}
}
