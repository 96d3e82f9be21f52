/*
 * Pairs a login id with its provider; UserEstablished is true only when the id is non-empty.
 */
namespace HEAT.Legacy.Authentication.Sso.Base
{
    public class HeatUserLookupResult
    {
        public string HeatLoginId { get; set; }

        public SsoProviderRecord Provider { get; set; }

        public bool UserEstablished => !string.IsNullOrEmpty(HeatLoginId);
    }
}
