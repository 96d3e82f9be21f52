/*
 * Outcome of reading an auth header; Ok, Success and Valid are aliases of zero.
 */
namespace SaaS.Shared
{
    public enum HttpAuthRawStatus
    {
        Ok = 0,
        Success = Ok,
        Valid = Ok,
        NullAuthHeader,
        InvalidAuthHeader,
        UnknownScheme
    }
}
