/*
 * Serializable OpenID Connect client definition: identity and URIs, the owning tenant id, option
 * flags, token lifetimes, string-typed flow and token settings, URI and scope lists, secrets and
 * claims.
 */
using System;
using System.Collections.Generic;

namespace CentralConfig.Contract
{
	[Serializable]
	public class OpenIDClient
	{
		public string ClientId { get; set; }

		public string ClientName { get; set; }

		public string ClientUri { get; set; }

		public string LogoutUri { get; set; }

		public string LogoUri { get; set; }

		public string ISMTenantId { get; set; }

		/// <summary>
		/// Flags are nullable, so an unset option stays null instead of reading as false.
		/// </summary>
		public bool? Enabled { get; set; }

		public bool? RequireConsent { get; set; }

		public bool? AllowRememberConsent { get; set; }

		public bool? RequireSignOutPrompt { get; set; }

		public bool? LogoutSessionRequired { get; set; }

		public bool? AllowAccessToAllScopes { get; set; }

		public bool? AllowClientCredentialsOnly { get; set; }

		public bool? UpdateAccessTokenClaimsOnRefresh { get; set; }

		public bool? EnableLocalLogin { get; set; }

		public bool? IncludeJwtId { get; set; }

		public bool? AlwaysSendClientClaims { get; set; }

		public bool? PrefixClientClaims { get; set; }

		public bool? AllowAccessToAllCustomGrantTypes { get; set; }

		public bool? AllowAccessTokensViaBrowser { get; set; }

		/// <summary>
		/// Lifetimes are nullable ints; null means no value was given, distinct from zero.
		/// </summary>
		public int? AccessTokenLifetime { get; set; }

		public int? IdentityTokenLifetime { get; set; }

		public int? AuthorizationCodeLifetime { get; set; }

		public int? AbsoluteRefreshTokenLifetime { get; set; }

		public int? SlidingRefreshTokenLifetime { get; set; }

		/// <summary>
		/// Flow and the refresh usage, refresh expiration and access token type settings are free
		/// strings, not enums, so no value is checked here.
		/// </summary>
		public string Flow { get; set; }

		public string RefreshTokenUsage { get; set; }

		public string RefreshTokenExpiration { get; set; }

		public string AccessTokenType { get; set; }

		/// <summary>
		/// List properties have no initialiser and stay null until assigned.
		/// </summary>
		public List<string> AllowedCustomGrantTypes { get; set; }

		public List<string> AllowedCorsOrigins { get; set; }

		public List<string> PostLogoutRedirectUris { get; set; }

		public List<string> IdentityProviderRestrictions { get; set; }

		public List<string> AllowedScopes { get; set; }

		public List<string> RedirectUris { get; set; }

		public OpenIDSecret[] ClientSecrets { get; set; }

		public OpenIDClaim[] Claims { get; set; }
	}
}
