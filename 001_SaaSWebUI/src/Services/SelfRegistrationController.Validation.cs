/*
 * Validation for self-registration. CheckWhetherRegisterDataIsOk tests the submitted data field by
 * field and throws an ApplicationException with a readable message at the first failure. Its last
 * step is the database check that the login id is not taken. GetRoleId resolves a role given
 * either its RoleId or its RecId.
 */
using System;
using System.Net.Mail;
using CentralConfig.Contract;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public static partial class SelfRegistrationController
    {
        private const string RoleTable = "Frs_def_role";

        /// <summary>
        /// The checks run in a fixed order and the first failure decides the message. A missing
        /// identity store is only reported once the user data itself is complete.
        /// </summary>
        private static void CheckWhetherRegisterDataIsOk(IConnection connection, SelfRegisterData userdata, IdentityStoreInfo identityStoreInfo)
        {
            if (userdata == null)
            {
                throw new ApplicationException("Registration data is missing");
            }
            if (string.IsNullOrWhiteSpace(userdata.LoginId))
            {
                throw new ApplicationException("Login ID is required");
            }
            if (string.IsNullOrWhiteSpace(userdata.FirstName) || string.IsNullOrWhiteSpace(userdata.LastName))
            {
                throw new ApplicationException("First and last name are required");
            }
            if (string.IsNullOrWhiteSpace(userdata.PrimaryEmail) || !IsValidEmail(userdata.PrimaryEmail))
            {
                throw new ApplicationException("A valid e-mail address is required");
            }
            if (identityStoreInfo == null)
            {
                throw new ApplicationException("The identity store is not configured");
            }

            CheckLoginIdIsFree(connection, identityStoreInfo.IdentityStoreTableName, userdata.LoginId);
        }

        /// <summary>
        /// Refuses a login id that a profile of the identity store already has (self-registration and SSO auto-provisioning).
        /// </summary>
        internal static void CheckLoginIdIsFree(IConnection connection, string identityStoreTableName, string loginId)
        {
            // Any row at all with this login id throws, so the loop body never completes normally.
            using (var query = new Query { Connection = connection })
            {
                query.AddTable(identityStoreTableName);
                query.AddField("LoginID");
                query.AddWhere(r => r.tf["LoginID"] == (DataValue)loginId);
                foreach (Record r in query)
                {
                    throw new ApplicationException("The Login ID is already in use");
                }
            }
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                return new MailAddress(email).Address == email.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// A null role is treated as empty. The first role whose RoleId or RecId matches returns
        /// its RecId, and no match throws an ApplicationException.
        /// </summary>
        internal static string GetRoleId(IConnection connection, string role)
        {
            string roleName = (role ?? string.Empty).Trim();
            using (var query = new Query { Connection = connection })
            {
                query.AddTable(RoleTable);
                query.AddField("RecId");
                query.AddWhere(r => r.tf["RoleId"] == (DataValue)roleName || r.tf["RecId"] == (DataValue)roleName);
                foreach (Record r in query)
                {
                    return r.tf["RecId"].GetString();
                }
            }
            throw new ApplicationException("Role " + roleName + " was not found");
        }
    }
}
