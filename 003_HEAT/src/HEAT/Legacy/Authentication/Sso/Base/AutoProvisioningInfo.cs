/*
 * Serializable holder for the email, first name and last name passed to automatic user
 * provisioning.
 */
using System;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    [Serializable]
    public class AutoProvisioningInfo
    {
        public string Email { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
