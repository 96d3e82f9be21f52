/*
 * Read-only view of an external login id, its issuer and its session index.
 */
namespace HEAT.Legacy.Authentication.Sso.Base
{
    public interface ISsoAuthAssertion
    {
        string ExternalLoginId { get; }

        string IssuerUrl { get; }

        string SessionIndex { get; }
    }
}
