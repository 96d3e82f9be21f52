// Stands in for IdentityServer3 (no NuGet package here): Owin.UseIdentityServerExtension (app.UseIdentityServer), the host of the embedded sign-in server for its main flow through the services of the options' factory: the discovery document, the signing keys (jwks), the token endpoint's resource-owner password grant (client store and secrets, scope store, user service, token service, token handle store, signing key service) and the end of a session; every other request goes on to the application (its own pages under the same path, such as the program's OIDC controller). HTTPS is not required.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using IdentityServer3.Core.Services.Default;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Helpers;
using Newtonsoft.Json;

namespace Owin
{
	public static class UseIdentityServerExtension
	{
		public static IAppBuilder UseIdentityServer(this IAppBuilder app, IdentityServerOptions options)
		{
			if (options == null)
			{
				throw new System.ArgumentNullException("options");
			}

			app.Use(async (context, next) =>
			{
				string path = context.Request.Path.Value ?? string.Empty;
				var services = new Services(options, context.Environment);
				if (path == "/.well-known/openid-configuration")
				{
					string issuer = Issuer(options, context);
					await Json(context, 200, new
					{
						issuer,
						jwks_uri = issuer + "/.well-known/jwks",
						token_endpoint = issuer + "/connect/token",
						scopes_supported = (await services.Get<IScopeStore>().GetScopesAsync()).Select(s => s.Name),
						grant_types_supported = new[] { "password" },
						token_endpoint_auth_methods_supported = new[] { "client_secret_post", "client_secret_basic" },
						id_token_signing_alg_values_supported = new[] { "RS256" }
					});
				}
				else if (path == "/.well-known/jwks")
				{
					var keys = services.Get<ISigningKeyService>();
					var jwks = new List<object>();
					foreach (var certificate in await keys.GetPublicKeysAsync())
					{
						var parameters = certificate.GetRSAPublicKey().ExportParameters(false);
						jwks.Add(new
						{
							kty = "RSA", use = "sig", kid = await keys.GetKidAsync(certificate), x5t = Base64UrlEncoder.Encode(certificate.GetCertHash()),
							e = Base64UrlEncoder.Encode(parameters.Exponent), n = Base64UrlEncoder.Encode(parameters.Modulus), x5c = new[] { Convert.ToBase64String(certificate.RawData) }
						});
					}
					await Json(context, 200, new { keys = jwks });
				}
				else if (path == "/connect/token" && context.Request.Method == "POST")
				{
					await Token(context, services);
				}
				else if (path == "/connect/endsession")
				{
					await EndSession(context, services);
				}
				else
				{
					await next();
					return;
				}
				// answered here: the request ends (Mono's System.Web would go on to the application's handler)
				(context.Environment.TryGetValue("System.Web.HttpContextBase", out object web) ? web as System.Web.HttpContextBase : null)?.ApplicationInstance.CompleteRequest();
			});
			return app;
		}

		/// <summary>The token request with a user's name and password (resource owner flow) of a client with its secret.</summary>
		private static async Task Token(IOwinContext context, Services services)
		{
			var form = ReadForm(context);
			string clientId = form["client_id"], secret = form["client_secret"];
			string authorization = context.Request.Headers["Authorization"];
			if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
				clientId = Uri.UnescapeDataString(pair[0]);
				secret = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null;
			}

			var client = string.IsNullOrEmpty(clientId) ? null : await services.Get<IClientStore>().FindClientByIdAsync(clientId);
			if (client == null || !client.Enabled || string.IsNullOrEmpty(secret)
				|| !client.ClientSecrets.Any(s => s != null && s.Value == secret.Sha256() && (s.Expiration == null || s.Expiration > DateTimeOffset.UtcNow)))
			{
				await Error(context, 400, "invalid_client", null);
				return;
			}
			if (form["grant_type"] != "password")
			{
				await Error(context, 400, "unsupported_grant_type", null);
				return;
			}
			if (client.Flow != Flows.ResourceOwner)
			{
				await Error(context, 400, "unauthorized_client", null);
				return;
			}

			var names = (form["scope"] ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
			var scopes = (await services.Get<IScopeStore>().FindScopesAsync(names)).Where(s => s.Enabled).ToList();
			if (names.Count == 0 || scopes.Count != names.Count || !client.AllowAccessToAllScopes && names.Any(n => !client.AllowedScopes.Contains(n)))
			{
				await Error(context, 400, "invalid_scope", null);
				return;
			}
			if (string.IsNullOrEmpty(form["username"]) || string.IsNullOrEmpty(form["password"]))
			{
				await Error(context, 400, "invalid_grant", "The user name and password are required.");
				return;
			}

			var local = new LocalAuthenticationContext { UserName = form["username"], Password = form["password"], SignInMessage = new SignInMessage { ClientId = client.ClientId } };
			await services.Get<IUserService>().AuthenticateLocalAsync(local);
			var result = local.AuthenticateResult;
			if (result == null || result.IsError || result.IsPartialSignIn)
			{
				await Error(context, 400, "invalid_grant", result == null ? "The user name or password is incorrect." : result.IsError ? result.ErrorMessage : "The sign-in needs the user's interaction: " + result.PartialSignInRedirectPath);
				return;
			}

			var tokens = services.Get<ITokenService>();
			var accessToken = await tokens.CreateAccessTokenAsync(new TokenCreationRequest { Subject = result.User, Client = client, Scopes = scopes });
			await Json(context, 200, new { access_token = await tokens.CreateSecurityTokenAsync(accessToken), expires_in = accessToken.Lifetime, token_type = "Bearer" });
		}

		/// <summary>The end of the user's session: signed out at the user service, back to the client's post-logout address when the signed id_token_hint names a client that has it.</summary>
		private static async Task EndSession(IOwinContext context, Services services)
		{
			Client client = null;
			try
			{
				var keys = services.Get<ISigningKeyService>();
				var parameters = new TokenValidationParameters
				{
					IssuerSigningKeys = (await keys.GetPublicKeysAsync()).Select(c => new X509SecurityKey(c)),
					ValidateIssuer = false, ValidateAudience = false, ValidateLifetime = false
				};
				new JwtSecurityTokenHandler().ValidateToken(context.Request.Query["id_token_hint"], parameters, out SecurityToken hint);
				client = await services.Get<IClientStore>().FindClientByIdAsync(((JwtSecurityToken)hint).Audiences.FirstOrDefault());
			}
			catch (Exception ex) when (ex is ArgumentException || ex is SecurityTokenException)
			{
			}

			await services.Get<IUserService>().SignOutAsync(new SignOutContext { ClientId = client == null ? null : client.ClientId });
			string returnUrl = context.Request.Query["post_logout_redirect_uri"];
			if (client != null && returnUrl != null && client.PostLogoutRedirectUris.Contains(returnUrl))
			{
				context.Response.Redirect(returnUrl);
				return;
			}
			context.Response.ContentType = "text/html; charset=utf-8";
			context.Response.Write("<!DOCTYPE html><html><body><p>You are signed out.</p></body></html>");
		}

		/// <summary>
		/// The request's form, read at once and kept where ReadFormAsync finds it (the user service reads it again): Mono's
		/// System.Web goes on to the application's handler while an OWIN answer is still reading the request.
		/// </summary>
		private static IFormCollection ReadForm(IOwinContext context)
		{
			var form = context.Get<IFormCollection>("Microsoft.Owin.Form#collection");
			if (form == null)
			{
				using (var reader = new StreamReader(context.Request.Body))
					form = WebHelpers.ParseForm(reader.ReadToEnd());
				context.Set("Microsoft.Owin.Form#collection", form);
			}
			return form;
		}

		private static string Issuer(IdentityServerOptions options, IOwinContext context)
		{
			return options.IssuerUri ?? context.Environment.GetIdentityServerBaseUrl().TrimEnd('/');
		}

		private static Task Error(IOwinContext context, int status, string error, string description)
		{
			return Json(context, status, description == null ? (object)new { error } : new { error, error_description = description });
		}

		private static Task Json(IOwinContext context, int status, object body)
		{
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			context.Response.Headers["Cache-Control"] = "no-store";
			// written at once, as the request's end above (Mono's System.Web does not wait for an OWIN answer)
			context.Response.Write(JsonConvert.SerializeObject(body));
			return Task.FromResult(0);
		}

		/// <summary>
		/// The services of one request, made from the factory's registrations: each constructor parameter is the options, the
		/// request's environment, an empty scope list, the default claims provider and signing service, another registered
		/// service or no event service; the one whose parameters can all be given is used, the longest first.
		/// </summary>
		private sealed class Services
		{
			private readonly IdentityServerOptions _options;
			private readonly IDictionary<string, object> _environment;
			private readonly Dictionary<Type, object> _made = new Dictionary<Type, object>();

			public Services(IdentityServerOptions options, IDictionary<string, object> environment)
			{
				_options = options;
				_environment = environment;
			}

			public T Get<T>() where T : class
			{
				return (T)Get(typeof(T));
			}

			private object Get(Type type)
			{
				if (_made.TryGetValue(type, out object made))
					return made;
				object service = null;
				var registration = _options.Factory == null ? null : typeof(IdentityServerServiceFactory).GetProperties()
					.Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericArguments()[0] == type).Select(p => p.GetValue(_options.Factory)).FirstOrDefault();
				if (registration != null)
				{
					service = registration.GetType().GetProperty("Instance").GetValue(registration)
						?? Make((Type)registration.GetType().GetProperty("Type").GetValue(registration));
				}
				else if (type == typeof(IClaimsProvider))
				{
					service = new DefaultClaimsProvider(Get<IUserService>());
				}
				else if (type == typeof(ITokenSigningService))
				{
					service = new DefaultTokenSigningService(Get<ISigningKeyService>());
				}
				_made[type] = service;
				return service;
			}

			private object Make(Type type)
			{
				foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
				{
					var parameters = constructor.GetParameters();
					var arguments = parameters.Select(p => Argument(p.ParameterType)).ToArray();
					// no events are raised here: the event service may be missing
					if (arguments.Select((a, i) => a != null || parameters[i].ParameterType == typeof(IEventService)).All(given => given))
						return constructor.Invoke(arguments);
				}
				throw new InvalidOperationException("No constructor of " + type.FullName + " can be given its services.");
			}

			private object Argument(Type type)
			{
				return type == typeof(IdentityServerOptions) ? _options
					: type == typeof(OwinEnvironmentService) ? new OwinEnvironmentService(_environment)
					: type == typeof(IEnumerable<Scope>) ? Enumerable.Empty<Scope>()
					: type.IsInterface ? Get(type)
					: null;
			}
		}
	}
}
