/*
 * Session status plus an authenticated flag, a session id and user data.
 */
using System;

namespace HEAT.WebUI.Security.Session
{
    [Serializable]
    public class AuthStatus : SessionStatus
    {
        public bool Authenticated { get; set; }

        public string SessionId { get; set; }

        public UserData UserData { get; set; }
    }
}
