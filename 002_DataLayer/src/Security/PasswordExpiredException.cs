/*
 * Carries only a message up to the base Exception, so callers can catch an expired password apart
 * from other failures.
 */
using System;
using System.Security.Principal;
using System.Security.AccessControl;
using System.DirectoryServices;

namespace DataLayer.Security
{
    /// <summary>
    /// Password has expired
    /// </summary>
    public class PasswordExpiredException : Exception
    {
        public PasswordExpiredException(string message)
            : base(message)
        {
        }
    }
}
