// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.AuthenticateResult.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace IdentityServer3.Core.Models
{
	public class AuthenticateResult
	{
		public AuthenticateResult(string errorMessage)
		{
			if (string.IsNullOrWhiteSpace(errorMessage))
			{
				throw new ArgumentNullException("errorMessage");
			}

			ErrorMessage = errorMessage;
		}

		public AuthenticateResult(string subject, string name, IEnumerable<Claim> claims = null, string identityProvider = "idsrv", string authenticationMethod = null)
		{
			User = BuildPrincipal(subject, name, claims, identityProvider, authenticationMethod);
		}

		public AuthenticateResult(string redirectPath, string subject, string name, IEnumerable<Claim> claims = null, string identityProvider = "idsrv", string authenticationMethod = null)
			: this(subject, name, claims, identityProvider, authenticationMethod)
		{
			PartialSignInRedirectPath = redirectPath;
		}

		public AuthenticateResult(string redirectPath, IEnumerable<Claim> claims)
		{
			PartialSignInRedirectPath = redirectPath;
			User = new ClaimsPrincipal(new ClaimsIdentity(claims ?? Enumerable.Empty<Claim>(), "idsrv.partial"));
		}

		public ClaimsPrincipal User { get; private set; }

		public string ErrorMessage { get; private set; }

		public string PartialSignInRedirectPath { get; private set; }

		public bool IsError
		{
			get { return ErrorMessage != null; }
		}

		public bool IsPartialSignIn
		{
			get { return !string.IsNullOrWhiteSpace(PartialSignInRedirectPath); }
		}

		private static ClaimsPrincipal BuildPrincipal(string subject, string name, IEnumerable<Claim> claims, string identityProvider, string authenticationMethod)
		{
			// A null subject or name becomes an empty claim here, whereas IdentityServer3 throws
			// ArgumentNullException. This stub also adds no auth_time claim, which IdentityServer3
			// always issues.
			var all = new List<Claim> { new Claim("sub", subject ?? string.Empty), new Claim("name", name ?? string.Empty), new Claim("idp", identityProvider ?? "idsrv") };
			if (!string.IsNullOrEmpty(authenticationMethod))
			{
				all.Add(new Claim("amr", authenticationMethod));
			}

			if (claims != null)
			{
				all.AddRange(claims);
			}

			return new ClaimsPrincipal(new ClaimsIdentity(all, "idsrv", "name", "role"));
		}
	}
}
