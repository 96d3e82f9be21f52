/*
 * Builds a cache item holding the JWT token string from the given Integration. Build<T> converts
 * that string with Convert.ChangeType, so T must be a type a string can convert to, such as
 * string.
 */
using HEAT.Cache;
using System;
using System.Web;

namespace SaaS.WebUI.Services.Utilities
{
    public class JwtTokenBuilder : ICacheItemBuilder
    {
        private readonly Integration _integration;

        public JwtTokenBuilder(Integration integration)
        {
            _integration = integration;
        }

        public T Build<T>()
        {
            return (T)Convert.ChangeType(GetJwtTokenInternal(), typeof(T));
        }

        private string GetJwtTokenInternal()
        {
            return _integration.GetJwtToken();
        }
    }
}
