/*
 * Carries an OIDC callback result: a Code value plus the relay state that the response interface
 * requires.
 */
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;

namespace HEAT.Legacy.Authentication.Sso.Oidc
{
	/// <summary>
	/// Base oidc response.
	/// </summary>
	public class OidcResponse : ISsoAuthResponse
	{
	    public string Code;
            

        #region ISsoAuthResponse Members
        public string RelayState { get; set; }


        #endregion
	}
}
