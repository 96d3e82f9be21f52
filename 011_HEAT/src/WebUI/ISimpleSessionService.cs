/*
 * Exposes the current session context and whether a session exists.
 */
using DataLayer;

namespace HEAT.WebUI
{
    public interface ISimpleSessionService
    {
        ISessionContext SessionContext { get; }

        bool HasSession { get; }
    }
}
