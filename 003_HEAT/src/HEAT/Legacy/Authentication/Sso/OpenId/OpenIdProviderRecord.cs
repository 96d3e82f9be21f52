/*
 * Marks a provider record as OpenID; it adds no members to the base record.
 */
using DataLayer;

namespace HEAT.Legacy.Authentication.Sso.OpenId
{
    public class OpenIdProviderRecord : SsoProviderRecord
    {
    }
}
