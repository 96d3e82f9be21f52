/*
 * Looks up IdentityServer client definitions through a config service resolved from the Ninject
 * kernel when the store is built. When a stored client record exists, FindClientByIdAsync starts
 * from fixed defaults and overrides each one the record sets. It then parses the enum settings
 * from strings and converts secrets and claims. Finally it requires the record's tenant to be
 * active and caps the token and code lifetimes by that tenant's timeout. With no record, an active
 * tenant whose id equals the client id yields a minimal client that may only redirect back to the
 * current server after logout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Security.Claims;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using CentralConfig.Contract;
using DataLayer;
using Ninject;
using SaaS.WebUI.IdentityServer;

namespace SaaS.WebUI.IdentityServer
{
	public class OIDCClientStore : IClientStore
	{
		/// <summary>
		/// Resolved once in the constructor. Every client and tenant lookup in this store goes
		/// through it.
		/// </summary>
		IOIDCConfigService ConfigService;
		public OIDCClientStore()
		{
			ConfigService = NinjectUtils.Kernel.Get<IOIDCConfigService>();
		}

		public Task<Client> FindClientByIdAsync(string clientId)
		{
			Client client = null;
			OpenIDClient entity = ConfigService.GetOpenIDClient(clientId);
			if (entity != null)
			{
				// These defaults apply wherever the record's nullable field is null. For example,
				// a record with a null Enabled yields a disabled client. Lifetimes and flow are
				// not set here, so they keep the Client type's own defaults unless the record
				// supplies them.
				client = new Client
				{
					ClientId = entity.ClientId,
					ClientName = entity.ClientName,
					ClientUri = entity.ClientUri,
					LogoutUri = entity.LogoutUri,
					LogoUri = entity.LogoUri,
					Enabled = false,
					RequireConsent = false,
					AllowRememberConsent = false,
					RequireSignOutPrompt = false,
					LogoutSessionRequired = false,
					AllowAccessToAllScopes = false,
					AllowClientCredentialsOnly = false,
					UpdateAccessTokenClaimsOnRefresh = false,
					EnableLocalLogin = true,
					IncludeJwtId = false,
					AlwaysSendClientClaims = false,
					PrefixClientClaims = true,
					AllowAccessToAllCustomGrantTypes = false,
					AllowAccessTokensViaBrowser = true,
				};

				// Each nullable setting overrides the default above only when the record has a
				// value. A stored false still overrides a true default.
				if (entity.PrefixClientClaims != null)
				{
					client.PrefixClientClaims = entity.PrefixClientClaims.Value;
				}
				if (entity.AllowAccessToAllCustomGrantTypes != null)
				{
					client.AllowAccessToAllCustomGrantTypes = entity.AllowAccessToAllCustomGrantTypes.Value;
				}
				if (entity.AccessTokenLifetime != null)
				{
					client.AccessTokenLifetime = entity.AccessTokenLifetime.Value;
				}
				if (entity.IdentityTokenLifetime != null)
				{
					client.IdentityTokenLifetime = entity.IdentityTokenLifetime.Value;
				}
				if (entity.AllowAccessToAllScopes != null)
				{
					client.AllowAccessToAllScopes = entity.AllowAccessToAllScopes.Value;
				}
				if (entity.Enabled != null)
				{
					client.Enabled = entity.Enabled.Value;
				}
				if (entity.RequireConsent != null)
				{
					client.RequireConsent = entity.RequireConsent.Value;
				}
				if (entity.AllowRememberConsent != null)
				{
					client.AllowRememberConsent = entity.AllowRememberConsent.Value;
				}
				if (entity.AllowClientCredentialsOnly != null)
				{
					client.AllowClientCredentialsOnly = entity.AllowClientCredentialsOnly.Value;
				}
				if (entity.LogoutSessionRequired != null)
				{
					client.LogoutSessionRequired = entity.LogoutSessionRequired.Value;
				}
				if (entity.RequireSignOutPrompt != null)
				{
					client.RequireSignOutPrompt = entity.RequireSignOutPrompt.Value;
				}
				if (entity.AlwaysSendClientClaims != null)
				{
					client.AlwaysSendClientClaims = entity.AlwaysSendClientClaims.Value;
				}
				if (entity.IncludeJwtId != null)
				{
					client.IncludeJwtId = entity.IncludeJwtId.Value;
				}
				if (entity.AllowAccessTokensViaBrowser != null)
				{
					client.AllowAccessTokensViaBrowser = entity.AllowAccessTokensViaBrowser.Value;
				}
				if (entity.AbsoluteRefreshTokenLifetime != null)
				{
					client.AbsoluteRefreshTokenLifetime = entity.AbsoluteRefreshTokenLifetime.Value;
				}
				if (entity.SlidingRefreshTokenLifetime != null)
				{
					client.SlidingRefreshTokenLifetime = entity.SlidingRefreshTokenLifetime.Value;
				}
				if (entity.UpdateAccessTokenClaimsOnRefresh != null)
				{
					client.UpdateAccessTokenClaimsOnRefresh = entity.UpdateAccessTokenClaimsOnRefresh.Value;
				}
				if (entity.EnableLocalLogin != null)
				{
					client.EnableLocalLogin = entity.EnableLocalLogin.Value;
				}
				if (entity.AuthorizationCodeLifetime != null)
				{
					client.AuthorizationCodeLifetime = entity.AuthorizationCodeLifetime.Value;
				}
				// List settings replace the client's defaults only when the stored list is
				// non-null. A stored empty list still replaces them.
				if (entity.AllowedCustomGrantTypes != null)
				{
					client.AllowedCustomGrantTypes = entity.AllowedCustomGrantTypes;
				}
				if (entity.AllowedCorsOrigins != null)
				{
					client.AllowedCorsOrigins = entity.AllowedCorsOrigins;
				}
				if (entity.PostLogoutRedirectUris != null)
				{
					client.PostLogoutRedirectUris = entity.PostLogoutRedirectUris;
				}
				if (entity.IdentityProviderRestrictions != null)
				{
					client.IdentityProviderRestrictions = entity.IdentityProviderRestrictions;
				}
				if (entity.AllowedScopes != null)
				{
					client.AllowedScopes = entity.AllowedScopes;
				}
				if (entity.RedirectUris != null)
				{
					client.RedirectUris = entity.RedirectUris;
				}
				Flows flow;
				// Enum.TryParse with this overload is case-sensitive. A string that does not parse
				// leaves the default in place without any error.
				if (entity.Flow != null && Enum.TryParse(entity.Flow, out flow))
				{
					client.Flow = flow;
				}
				TokenUsage usage;
				if (entity.RefreshTokenUsage != null && Enum.TryParse(entity.RefreshTokenUsage, out usage))
				{
					client.RefreshTokenUsage = usage;
				}
				TokenExpiration expiration;
				if (entity.RefreshTokenExpiration != null && Enum.TryParse(entity.RefreshTokenExpiration, out expiration))
				{
					client.RefreshTokenExpiration = expiration;
				}
				AccessTokenType tokenType;
				if (entity.AccessTokenType != null && Enum.TryParse(entity.AccessTokenType, out tokenType))
				{
					client.AccessTokenType = tokenType;
				}
				if (entity.ClientSecrets != null)
				{
					// Convert maps null items to null, so a null entry in the stored list becomes
					// a null entry here.
					client.ClientSecrets = (from s in entity.ClientSecrets select Convert(s)).ToList();
				}
				if (entity.Claims != null)
				{
					client.Claims = (from c in entity.Claims select Convert(c)).ToList();
				}

				// The tenant check runs after the client is fully built. A missing or inactive
				// tenant makes the whole lookup return null, just as for an unknown client id.
				var clientTenant = ConfigService.GetActiveTenantById(entity.ISMTenantId);
				if (clientTenant == null)
				{
					return Task.FromResult<Client>(null);
				}
				// The minutes value is turned into seconds, and each of the three lifetimes below
				// is capped by it. For example, a 30 minute timeout gives 1800. A 3600 second
				// access token lifetime then drops to 1800, while a 900 second one stays 900. A
				// zero timeout turns every positive lifetime into 0.
				int pwdValidityDurationInSec = clientTenant.SecondaryKeyExpirationTimeoutMinutes * 60;
				if (client.AccessTokenLifetime > pwdValidityDurationInSec)
				{
					client.AccessTokenLifetime = pwdValidityDurationInSec;
				}
				if (client.IdentityTokenLifetime > pwdValidityDurationInSec)
				{
					client.IdentityTokenLifetime = pwdValidityDurationInSec;
				}
				if (client.AuthorizationCodeLifetime > pwdValidityDurationInSec)
				{
					client.AuthorizationCodeLifetime = pwdValidityDurationInSec;
				}
			}
			else
			{
				// With no stored client, the client id itself is tried as a tenant id.
				var tenant = ConfigService.GetActiveTenantById(clientId);
				if (tenant != null) // Use ISM ClientID as tenantId
				{
					// Reads HttpContext.Current, so this branch needs to run on a thread serving a
					// web request.
					var serverUrl = OIDCHelper.GetServerUrl(HttpContext.Current.Request);
					// If no server URL is found, client stays null and the caller gets null.
					if (serverUrl != null)
					{
						var urls = new List<string>();
						urls.Add(serverUrl);
						client = new Client
						{
							ClientId = clientId,
							ClientName = clientId,
							PostLogoutRedirectUris = urls
						};
					}
				}
			}
			return Task.FromResult(client);
		}

		/// <summary>
		/// Keeps the record's plain value as its SHA-256 hash via the IdentityServer Sha256 string
		/// extension. A null Type falls back to "SharedSecret".
		/// </summary>
		private static Secret Convert(OpenIDSecret e)
		{
			if (e == null)
				return null;
			return new Secret
			{
				Description = e.Description,
				Value = e.Value.Sha256(),
				Expiration = e.Expiration,
				Type = e.Type == null ? "SharedSecret" : e.Type
			};
		}

		/// <summary>
		/// Copies only the claim type and value into a new Claim.
		/// </summary>
		private static Claim Convert(OpenIDClaim e)
		{
			if (e == null)
				return null;
			return new Claim(e.Type, e.Value);
		}
	}
}
