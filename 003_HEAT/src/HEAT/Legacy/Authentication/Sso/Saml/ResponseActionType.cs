/*
 * Whether a request is sent by browser redirect or by posted form.
 */
namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public enum ResponseActionType
    {
        RedirectUrl,
        PostData
    }
}
