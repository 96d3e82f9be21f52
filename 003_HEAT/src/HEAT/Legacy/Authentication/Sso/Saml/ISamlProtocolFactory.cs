/*
 * Creates a SAML request handler that logs to the given logger.
 */
using HEAT.Legacy.Authentication.Sso.Logging;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public interface ISamlProtocolFactory
    {
        ISamlRequestHandler CreateRequestHandler(ISsoLogger logger);
    }
}
