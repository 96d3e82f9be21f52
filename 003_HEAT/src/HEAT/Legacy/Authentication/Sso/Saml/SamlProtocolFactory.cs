/*
 * Default factory that returns a new SamlRequestHandler bound to the given logger on each call.
 */
using HEAT.Legacy.Authentication.Sso.Logging;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class SamlProtocolFactory : ISamlProtocolFactory
    {
        public ISamlRequestHandler CreateRequestHandler(ISsoLogger logger)
        {
            return new SamlRequestHandler(logger);
        }
    }
}
