/*
 * Serves IdentityServer scopes from a fixed list chosen once when the store is built. That list is
 * either the injected scopes or, when they are empty, the list from OIDCScopes.Get(). Lookups
 * filter this list by name or by whether the scope appears in the discovery document.
 */
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CentralConfig.Contract;

namespace SaaS.WebUI.IdentityServer
{
	public class OIDCScopeStore : IScopeStore
	{
		private readonly IEnumerable<Scope> _scopes;

		public OIDCScopeStore(IEnumerable<Scope> scopes)
		{
			// An empty sequence falls back to OIDCScopes.Get(). A null sequence makes LINQ's Any
			// throw ArgumentNullException.
			if (scopes.Any())
				_scopes = scopes;
			else
				_scopes = OIDCScopes.Get();
		}

		public Task<IEnumerable<Scope>> FindScopesAsync(IEnumerable<string> scopeNames)
		{
			if (scopeNames == null) throw new ArgumentNullException("scopeNames");

			// Keeps only scopes whose name appears in scopeNames. Names with no matching scope are
			// skipped without error.
			var scopes = _scopes.Where(s => scopeNames.ToList().Contains(s.Name));
			// Building the list here runs the filter once, so the caller gets a fixed result.
			return Task.FromResult(scopes.ToList().AsEnumerable());
		}

		public Task<IEnumerable<Scope>> GetScopesAsync(bool publicOnly = true)
		{
			if (publicOnly)
			{
				// This Where is returned without building a list, so the filter runs again each
				// time the result is enumerated.
				var scopes = _scopes.Where(s => s.ShowInDiscoveryDocument);
				return Task.FromResult(scopes);
			}
			return Task.FromResult(_scopes);
		}
	}
}
