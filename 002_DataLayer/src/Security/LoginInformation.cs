/*
 * Holds one user's login data for authentication: login id, employee record id, internal and
 * temporary passwords with their expirations, external logins, a biometric token, and lock and
 * attempt state. The constructor used decides which fields are filled. Fields it skips keep their
 * defaults of null, false or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Security
{
    internal class LoginInformation
    {
        public readonly string LoginId;
        public readonly string InternalPassword;
        public readonly DateTime InternalPasswordExpiration;
        public readonly string TempInternalPassword;
        public readonly DateTime TempPasswordExpiration;
        public readonly string EmployeeRecId;
        public string PrimaryEmail;
        public readonly bool ExternalAuthenticationEnabled;
        public readonly List<SsoLoginInfoExt> ExternalLogins;
        /// <summary>
        /// LockType, LockDate, LogonAttemptsCount and PrimaryEmail are writable and set by no
        /// constructor, so they are filled in after construction.
        /// </summary>
        public LockType LockType;
        public DateTime? LockDate;
        public int LogonAttemptsCount;
        public readonly string BioMetricToken;
        /// <summary>
        /// External-only login: both passwords are null, both expirations are DateTime.MaxValue and
        /// external authentication is on, so TryInternalAuth is false.
        /// </summary>
        public LoginInformation(string employeeRecId, List<SsoLoginInfoExt> externalLogins, string loginId) : this(employeeRecId, null, null, DateTime.MaxValue, DateTime.MaxValue, externalLogins, loginId, true)
        {
            
        }

        public LoginInformation(string employeeRecId, string internalPassword, string tempIntenalPassword, DateTime internalPasswordExpiration, DateTime tempPwdExpiration, List<SsoLoginInfoExt> externalLogins, string loginId, bool externalAuthencticationEnabled)
        {
            EmployeeRecId = employeeRecId;
            InternalPassword = internalPassword;
            TempInternalPassword = tempIntenalPassword;
            TempPasswordExpiration = tempPwdExpiration;
            ExternalLogins = externalLogins;
            LoginId = loginId;
            InternalPasswordExpiration = internalPasswordExpiration;
            ExternalAuthenticationEnabled = externalAuthencticationEnabled;
        }
        /// <summary>
        /// Biometric variant: ExternalLogins stays null and ExternalAuthenticationEnabled stays
        /// false.
        /// </summary>
        public LoginInformation(string employeeRecId, string internalPassword, string tempIntenalPassword, DateTime internalPasswordExpiration, DateTime tempPwdExpiration, string loginId, string bioMetricToken)
        {
            EmployeeRecId = employeeRecId;
            InternalPassword = internalPassword;
            TempInternalPassword = tempIntenalPassword;
            TempPasswordExpiration = tempPwdExpiration;
            LoginId = loginId;
            InternalPasswordExpiration = internalPasswordExpiration;
            BioMetricToken = bioMetricToken;
        }

        public bool TryInternalAuth
        {
            get
            {
                // True if either password is non-empty; for example, only a temporary password set
                // still gives true.
                return !string.IsNullOrEmpty(InternalPassword) || !string.IsNullOrEmpty(TempInternalPassword);
            }
        }
    }
}
