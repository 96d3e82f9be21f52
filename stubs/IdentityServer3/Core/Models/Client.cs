// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.Client.
using System.Collections.Generic;
using System.Security.Claims;

namespace IdentityServer3.Core.Models
{
	public class Client
	{
		public Client()
		{
			Flow = Flows.Implicit;
			ClientSecrets = new List<Secret>();
			RedirectUris = new List<string>();
			PostLogoutRedirectUris = new List<string>();
			IdentityProviderRestrictions = new List<string>();
			AllowedScopes = new List<string>();
			AllowedCustomGrantTypes = new List<string>();
			AllowedCorsOrigins = new List<string>();
			Claims = new List<Claim>();
			Enabled = true;
			RequireConsent = true;
			AllowRememberConsent = true;
			EnableLocalLogin = true;
			PrefixClientClaims = true;
			IdentityTokenLifetime = 300;
			AccessTokenLifetime = 3600;
			AuthorizationCodeLifetime = 300;
			AbsoluteRefreshTokenLifetime = 2592000;
			SlidingRefreshTokenLifetime = 1296000;
			RefreshTokenUsage = TokenUsage.OneTimeOnly;
			RefreshTokenExpiration = TokenExpiration.Absolute;
			AccessTokenType = AccessTokenType.Jwt;
		}

		public bool Enabled { get; set; }

		public string ClientId { get; set; }

		public List<Secret> ClientSecrets { get; set; }

		public string ClientName { get; set; }

		public string ClientUri { get; set; }

		public string LogoUri { get; set; }

		public bool RequireConsent { get; set; }

		public bool AllowRememberConsent { get; set; }

		/// <summary>
		/// This stub leaves this false, while IdentityServer3's Client constructor sets it to true.
		/// </summary>
		public bool AllowAccessTokensViaBrowser { get; set; }

		public Flows Flow { get; set; }

		public bool AllowClientCredentialsOnly { get; set; }

		public List<string> RedirectUris { get; set; }

		public List<string> PostLogoutRedirectUris { get; set; }

		public string LogoutUri { get; set; }

		public bool LogoutSessionRequired { get; set; }

		public bool RequireSignOutPrompt { get; set; }

		public bool AllowAccessToAllScopes { get; set; }

		public List<string> AllowedScopes { get; set; }

		public int IdentityTokenLifetime { get; set; }

		public int AccessTokenLifetime { get; set; }

		public int AuthorizationCodeLifetime { get; set; }

		public int AbsoluteRefreshTokenLifetime { get; set; }

		public int SlidingRefreshTokenLifetime { get; set; }

		public TokenUsage RefreshTokenUsage { get; set; }

		public bool UpdateAccessTokenClaimsOnRefresh { get; set; }

		public TokenExpiration RefreshTokenExpiration { get; set; }

		public AccessTokenType AccessTokenType { get; set; }

		public bool EnableLocalLogin { get; set; }

		public List<string> IdentityProviderRestrictions { get; set; }

		public bool IncludeJwtId { get; set; }

		public List<Claim> Claims { get; set; }

		public bool AlwaysSendClientClaims { get; set; }

		public bool PrefixClientClaims { get; set; }

		public bool AllowAccessToAllCustomGrantTypes { get; set; }

		public List<string> AllowedCustomGrantTypes { get; set; }

		public List<string> AllowedCorsOrigins { get; set; }
	}
}
