/*
 * Contract for an authentication response that carries a settable relay state.
 */
namespace HEAT.Legacy.Authentication.Sso.Base
{
    public interface ISsoAuthResponse
    {
        string RelayState { get; set; }
    }
}
