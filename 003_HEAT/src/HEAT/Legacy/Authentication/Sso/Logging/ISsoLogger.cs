/*
 * Single-method sink that receives each SSO log entry.
 */
namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public interface ISsoLogger
    {
        void Log(SsoLogEntry logEntry);
    }
}
