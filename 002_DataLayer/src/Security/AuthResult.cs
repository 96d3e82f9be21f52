/*
 * Serializable outcome of an authentication: login ID, temporary-password and named-user flags,
 * SSO logins and the required lock type. IsAuthenticatingUserNamed can also be null.
 */
using System;
using HEAT.Legacy.Authentication.Sso;

namespace DataLayer.Security
{
	[Serializable]
	public class AuthResult
	{
		public string LoginID { get; set; }
		public bool TempPassword { get; set; }
		public bool IsNamedUser { get; set; }
		public bool? IsAuthenticatingUserNamed { get; set; }
		public bool IsSsoLdap { get; set; }
		public SsoLogin[] SsoAuthInfo { get; set; }
		public LockType RequiredLockType { get; set; }
	}
}
