using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Owin;

namespace Uno.Authentication.CentralConfigSession
{
    /// <summary>
    /// Keeps the authentication tickets of the cookie sessions in the central configuration database.
    /// </summary>
    public class CentralConfigSessionStore : IAuthenticationSessionStore
    {
        private readonly CentralConfigSessionStoreOptions _options;

        public CentralConfigSessionStore(IAppBuilder app, CentralConfigSessionStoreOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public Task<string> StoreAsync(AuthenticationTicket ticket)
        {
            throw new NotImplementedException();
        }

        public Task RenewAsync(string key, AuthenticationTicket ticket)
        {
            throw new NotImplementedException();
        }

        public Task<AuthenticationTicket> RetrieveAsync(string key)
        {
            throw new NotImplementedException();
        }

        public Task RemoveAsync(string key)
        {
            throw new NotImplementedException();
        }
    }
}
