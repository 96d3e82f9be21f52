/*
 * Result of an authentication attempt: whether it succeeded, the user name and the active role.
 * The constructor sets all three, and the private setters keep callers from changing them.
 */
using System;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    [Serializable]
    public class HeatAuthStatus
    {
        public HeatAuthStatus(bool authenticated, string userName, string activeRole)
        {
            Authenticated = authenticated;
            UserName = userName;
            ActiveRole = activeRole;
        }

        public bool Authenticated { get; private set; }

        public string UserName { get; private set; }

        public string ActiveRole { get; private set; }
    }
}
