using System.Linq;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;

namespace HEAT.Legacy.Authentication.Sso.Oidc
{
	/// <summary>
	/// Base Oidc assertion.
	/// </summary>
	public class OidcAssertion : ISsoAuthAssertion
	{
	    #region IAuthenticationAssertion Members

        public string ExternalLoginId { get; set; }
        public string IssuerUrl { get { return null; } }
        public string SessionIndex { get { return ""; } }
        #endregion

		#region Public and Internal Fields

		/// <summary>
		/// An attached ID Token
		/// </summary>
		public string IdToken;

		/// <summary>
		/// An attached access token from the provider
		/// </summary>
		public string AccessToken;


        public AutoProvisioningInfo ImmediateProvisioningInfo;

		#endregion

	}
}
