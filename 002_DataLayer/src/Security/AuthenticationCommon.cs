/*
 * Provides shared password and LDAP helpers: ValidatePassword checks a change-password request,
 * and AuthenticateLDAP binds to a directory with the user's credentials, where true means the bind
 * succeeded. AuthenticateLDAP takes one of two paths. The first is a protocol-level bind with
 * optional SSL, checking the server certificate either by public key against a validation
 * certificate or by chain trust. The second, used when CustomLDAPConfiguration.IsDefined is true,
 * builds the bind from that configuration instead. Bind errors are logged through s_logger and
 * reported as false rather than thrown.
 */
using System.DirectoryServices.Protocols;
using ServiceManager.Logging;
using LdapConnection = System.DirectoryServices.Protocols.LdapConnection;
using DataLayer;
using DataLayer.Security;
using System;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using SaaS.Shared.Net;
using ServiceManager.ExceptionHandling;
using HEAT;
using HEAT.Cache;
using System.Security.Cryptography;

namespace DataLayer.Security
{
	public static class AuthenticationCommon
	{
		/// <summary>
		/// 636 is the well-known port for LDAP over SSL.
		/// </summary>
		public const int DefaultSslPort = 636;

		/// <summary>
		/// The order of checks matters. Old "a", New "a", Confirm "a" gives
		/// BadPasswordConfirmationOldPassword. New "a", Confirm "b" gives
		/// BadNewPasswordConfirmation whatever Old is. No strength or history rules are applied
		/// here.
		/// </summary>
		internal static ChangePasswordResult ValidatePassword(string Old, string New, string Confirm)
		{
			if (New == Confirm && Old == New)
			{
				return ChangePasswordResult.BadPasswordConfirmationOldPassword;
			}

			if (New != Confirm)
			{
				return ChangePasswordResult.BadNewPasswordConfirmation;
			}
			
			return ChangePasswordResult.Success;
		}

		public static bool AuthenticateLDAP(string userName, string password, string ldapConnectionString,
			bool useBasicAuth, bool useSslConnection, X509Certificate2 validationCertificate, string appId)
		{
			if (ldapConnectionString == null)
			{
				throw new ArgumentNullException("ldapConnectionString");
			}

			if (!ldapConnectionString.StartsWith("GC://", StringComparison.InvariantCultureIgnoreCase) ||
				!ldapConnectionString.StartsWith("LDAP://", StringComparison.InvariantCultureIgnoreCase))
			{
               
                ldapConnectionString = "LDAP://" + ldapConnectionString;
			}			
			
			// A defined custom configuration overrides the caller's connection string, SSL flag,
			// basic-auth flag and validation certificate; only the user name, password and appId
			// are still used.
			if(!CustomLDAPConfiguration.IsDefined)
			{
				return AuthenticateLdapViaProtocol(userName, password, ldapConnectionString, useBasicAuth,
					useSslConnection, validationCertificate, appId);			
			}

            return AuthenticateCustomLdapNoSsl(userName, password, new CustomLDAPConfiguration(), appId);
		}

        internal static bool AuthenticateLdapViaProtocol(string userName, string password, string ldapConnectionString,
			bool useBasicAuth, bool useSsl, X509Certificate2 validationCertificate, string appId)
		{
            ldapConnectionString = ldapConnectionString.Replace("LDAP://","");
            ldapConnectionString = ldapConnectionString.Replace("GC://","");
						
			using(LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(ldapConnectionString)))
			{
				connection.SessionOptions.ProtocolVersion = 3;
				connection.Credential = NetworkCredentialsHelper.CreateNetworkCredentials(userName, password);
				connection.SessionOptions.SecureSocketLayer = useSsl;
				// This callback decides whether the server certificate is accepted during the SSL
				// handshake. Returning false makes the bind fail, and the catch below turns that
				// failure into false.
				connection.SessionOptions.VerifyServerCertificate =
					new VerifyServerCertificateCallback(
						delegate(LdapConnection con, X509Certificate certificate)
						{
							if(!useSsl) return true;

							var cert = new X509Certificate2(certificate);
							// With a validation certificate set, the server certificate is
							// accepted only when it is inside its validity dates and its public
							// key matches byte for byte; chain trust is not checked on this path.
							if(validationCertificate != null)
							{
								var now = DateTime.Now;
								if(now >= cert.NotBefore && now <= cert.NotAfter )
								{
									var realCertPK = cert.GetPublicKey();
									var validationCertPK = validationCertificate.GetPublicKey();
									if(realCertPK.Length != validationCertPK.Length)
									{
                                        LogError(appId, userName, null, S._S("LDAPS {0} certificate validation failed due to validation certificate public key differencies"), ldapConnectionString); 
										return false;
									}

									for(int i = 0; i < realCertPK.Length; ++i)
									{
										if(realCertPK[i] != validationCertPK[i])
										{
                                            LogError(appId, userName, null, S._S("LDAPS {0} certificate validation failed due to validation certificate public key differencies"), ldapConnectionString);
											return false;
										}
									}
										
									return true;
								}
								else
								{
                                    LogError(appId, userName, null, S._S("LDAPS {0} certificate validation failed due to incorrect valid dates"), ldapConnectionString);
									return false;
								}
							}

							// Without a validation certificate, the server certificate must build
							// a trusted chain on this machine; otherwise a warning is logged and
							// the certificate is refused.
							using (var chain = new X509Chain())
							{
								if (chain.Build(cert)) return true;
							}

							const string msgFormat = "LDAPS {0} has a certificate which is not trusted, "+
								"and no validation certificate is specified in the provider record. This could possibly lead to a security issue.";

							var errMessage = string.Format(S._S(msgFormat), ldapConnectionString);
							
							s_logger.LogWarn("DAT-LYR-001400", SubSystemID.DATALAYER, new LoggingContext(appId), errMessage);

							return false;
						});

				try
				{
					// A null or empty password is refused before binding, because an LDAP bind
					// with a name but no password can succeed as an unauthenticated bind.
					if (string.IsNullOrEmpty(password)) return false;
					connection.AuthType = useBasicAuth ? System.DirectoryServices.Protocols.AuthType.Basic : System.DirectoryServices.Protocols.AuthType.Ntlm;
					connection.Bind();
					return true;
				}
				catch(Exception ex)
				{
				    // Any bind error, such as wrong credentials or a refused certificate, is
				    // logged with the server, SSL and basic-auth settings, but not the password.
				    LogError(appId, userName, ex, S._S("LDAP authentication failed for user '{0}'. Server: {1}, SSL:{2}, BasicAuth: {3}."), userName, ldapConnectionString, useSsl, useBasicAuth);
					return false;
				}
				finally
				{
					if(connection != null) connection.Dispose();
				}
			}
		}
        
	    /// <summary>
	    /// Logs under code DAT-LYR-001401 with both appId and loginId in the context. The
	    /// untrusted-certificate warning is different: it is logged under DAT-LYR-001400 with appId
	    /// only.
	    /// </summary>
	    static void LogError(string appId, string loginId, Exception ex, string format, params object[] args)
	    {
	        var errMessage = string.Format(format, args);

            s_logger.LogError("DAT-LYR-001401", SubSystemID.DATALAYER, LoggingContext.FromParameters(appId, loginId), ex, errMessage);
	    }

		/// <summary>
		/// A name containing "=" after its first character is treated as a distinguished name and
		/// left unchanged. Any other name is rewritten when a pattern is set, for example pattern
		/// "^(.*)$" with UserDN "uid=$1,ou=people" turns "jdoe" into "uid=jdoe,ou=people".
		/// </summary>
		internal static bool AuthenticateCustomLdapNoSsl(string userName, string password, CustomLDAPConfiguration ldapInfo, string appId)
		{
			if (userName.IndexOf("=") <= 0 && !string.IsNullOrEmpty(ldapInfo.RegExUserPattern))
			{
				Regex regex = new Regex(ldapInfo.RegExUserPattern);
				userName = regex.Replace(userName, ldapInfo.UserDN);
			}

            // Server, port and auth type come only from the custom configuration, and no SSL
            // option or certificate callback is set on this path.
            var ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(ldapInfo.Server, ldapInfo.Port)) { AuthType = ldapInfo.AuthType, };
            ldapConnection.Credential = NetworkCredentialsHelper.CreateNetworkCredentials(userName, password);
            using (var connection = ldapConnection)
			{
				connection.SessionOptions.ProtocolVersion = ldapInfo.ProtocolVersion;

				try
				{
					if (string.IsNullOrEmpty(password)) return false;
					connection.Bind();
					return true;
				}
				catch(Exception err)
				{
					var customLdapInfo = string.Format("Server = {0}, Port = {1}, AuthType={2}, RegExUserPattern = {3}, UserDN = {4}, ProtocolVersion = {5}",
						ldapInfo.Server, ldapInfo.Port, ldapInfo.AuthType, ldapInfo.RegExUserPattern, ldapInfo.UserDN, ldapInfo.ProtocolVersion);

                    LogError(appId, userName, err, S._S("LDAPS {0} error during bind"), customLdapInfo);

					return false;
				}
				finally
				{
					if(connection != null) connection.Dispose();
				}
			}
		}

	    /// <summary>
	    /// Shared by LogError and by the certificate callback.
	    /// </summary>
	    static readonly LogAccess s_logger = new LogAccess();
	}

}
