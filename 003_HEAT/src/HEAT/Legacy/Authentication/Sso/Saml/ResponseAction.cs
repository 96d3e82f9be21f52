/*
 * Result of building a request: whether to redirect or post, carrying the URL for a redirect or
 * the form content for a post.
 */
namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class ResponseAction
    {
        public ResponseAction(ResponseActionType action, string urlOrData)
        {
            Action = action;
            UrlOrData = urlOrData;
        }

        public ResponseActionType Action { get; private set; }

        public string UrlOrData { get; private set; }
    }
}
