/*
 * Session status extended with the user's role list and a serializable dictionary of object field
 * values.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.Shared;

namespace HEAT.WebUI.Security.Session
{
    [Serializable]
    public class UserData : SessionStatus
    {
        public List<RoleDataNameDisplayPair> userRoleList { get; set; }

        public SerializableDictionary<string, object> ObjectFields { get; set; }
    }
}
