/*
 * Serializable user details filled by UserInfoController from an employee row; OrgUnit holds the
 * org unit's record id.
 */
using System;

namespace HEAT.SelfService.Models
{
    [Serializable]
    public class UserInfo
    {
        public string Id;
        public string LoginId;
        public string DisplayName;
        public string FirstName;
        public string LastName;
        public string Email;
        public string OrgUnit;
    }
}
