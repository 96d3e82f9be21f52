using System;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Platform.Entity.Encryption;

namespace Platform.Common
{
    public class WindowsImpersonation : IDisposable
    {
        /// <summary>
        /// Logon type and provider values passed straight to LogonUserA; interactive is used by the
        /// overloads that take no logon type.
        /// </summary>
        public const int LOGON32_LOGON_INTERACTIVE = 2;

        public const int LOGON32_PROVIDER_DEFAULT = 0;

        public const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;

        /// <summary>
        /// Shared by all instances; used only to detect and undo encrypted passwords.
        /// </summary>
        private static EncryptionService _encryptionService = new EncryptionService();

        private WindowsImpersonationContext impersonationContext;

        private WindowsIdentity impersonatedIdentity;

        [DllImport("advapi32.dll", EntryPoint = "LogonUserA", SetLastError = true)]
        public static extern int LogonUserA(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("advapi32.dll", EntryPoint = "DuplicateToken", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

        [DllImport("advapi32.dll", EntryPoint = "RevertToSelf", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool RevertToSelf();

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError", SetLastError = true)]
        public static extern int GetLastError();

        /// <summary>
        /// The failure detail from the delegated call is discarded, so only the bool reaches the
        /// caller.
        /// </summary>
        public bool ImpersonateValidUser(string userName, string password)
        {
            password = checkPasswordIsDecrypted(password);
            string lastError = "";
            return ImpersonateValidUser(userName, password, out lastError);
        }

        /// <summary>
        /// The first Decrypt call is used only for its out flag. When that flag is true, the
        /// password is replaced by the result of the single-argument Decrypt; otherwise it is
        /// returned as given.
        /// </summary>
        private string checkPasswordIsDecrypted(string password)
        {
            bool notEncrypted;
            _encryptionService.Decrypt(password, out notEncrypted);
            if (notEncrypted)
            {
                password = _encryptionService.Decrypt(password);
            }
            return password;
        }

        public bool ImpersonateValidUser(string userName, string password, out string error)
        {
            password = checkPasswordIsDecrypted(password);
            string domain = "";
            // A name like "CORP\svcuser" becomes domain "CORP" and user "svcuser". With more
            // backslashes, as in "a\b\c", only "a" and "b" are used. A name without a backslash
            // keeps an empty domain.
            if (userName.Contains("\\"))
            {
                string[] userSplit = userName.Split('\\');
                if (userSplit.Length > 1)
                {
                    userName = userSplit[1];
                    domain = userSplit[0];
                }
            }

            return ImpersonateValidUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, out error);
        }

        public bool ImpersonateValidUser(string userName, string password, int dwLoginType)
        {
            string lastError = "";
            return ImpersonateValidUser(userName, password, dwLoginType, out lastError);
        }

        public bool ImpersonateValidUser(string userName, string password, int dwLoginType, out string error)
        {
            password = checkPasswordIsDecrypted(password);
            string domain = "";
            if (userName.Contains("\\"))
            {
                string[] userSplit = userName.Split('\\');
                if (userSplit.Length > 1)
                {
                    userName = userSplit[1];
                    domain = userSplit[0];
                }
            }
            return ImpersonateValidUser(userName, domain, password, dwLoginType, out error);
        }

        public bool ImpersonateValidUser(string userName, string domain, string password, int dwLoginType)
        {
            string lastError = "";
            return ImpersonateValidUser(userName, domain, password, dwLoginType, out lastError);
        }

        /// <summary>
        /// Any earlier impersonation is undone, and the thread is reverted to the process identity,
        /// before logging on, so a failed call leaves no impersonation active. The lastError prefix
        /// names the failing step: 3 is RevertToSelf, 2 is LogonUserA, 1 is DuplicateToken, and 0
        /// is Impersonate returning no context. The rest of the string is the Win32 code and
        /// message.
        /// </summary>
        public bool ImpersonateValidUser(string userName, string domain, string password, int dwLoginType, out string lastError)
        {
            WindowsIdentity tempWindowsIdentity;
            IntPtr hToken = IntPtr.Zero;
            IntPtr hTokenDuplicate = IntPtr.Zero;

            if (impersonationContext != null)
            {
                impersonationContext.Undo();
            }
            impersonationContext = null;

            lastError = "";
            if (RevertToSelf()) 
            {
                if (LogonUserA(
                    userName, 
                    domain, 
                    password, 
                    dwLoginType,
                    LOGON32_PROVIDER_DEFAULT, 
                    ref hToken) != 0)
                {
                    // The duplicate, not the logon token, backs the identity that is impersonated.
                    if (DuplicateToken(hToken, 2, ref hTokenDuplicate) != 0)
                    {
                        tempWindowsIdentity = new WindowsIdentity(hTokenDuplicate);
                        impersonationContext = tempWindowsIdentity.Impersonate();
                        // The previous identity is disposed only after the new one exists; the
                        // field then owns the new identity until undo.
                        if (impersonatedIdentity != null)
                            impersonatedIdentity.Dispose();
                        impersonatedIdentity = tempWindowsIdentity;
                        if (impersonationContext != null)
                        {
                            // Both native handles are closed here on success; the failure path
                            // below closes whichever handles were opened.
                            CloseHandle(hToken);
                            CloseHandle(hTokenDuplicate);
                            return true;
                        }

                        lastError = "0 - " + GetLastErrorInformation();
                    }
                    else
                    {
                        lastError = "1 - " + GetLastErrorInformation();
                    }
                }
                else
                {
                    lastError = "2 - " + GetLastErrorInformation();
                }
            }
            else
            {
                lastError = "3 - " + GetLastErrorInformation();
            }

            if (hToken != IntPtr.Zero)
            {
                CloseHandle(hToken);
            }

            if (hTokenDuplicate != IntPtr.Zero)
            {
                CloseHandle(hTokenDuplicate);
            }

            return false;
        }

        /// <summary>
        /// Leaves the impersonationContext field set and releases only the identity; the context
        /// reference is replaced on the next ImpersonateValidUser.
        /// </summary>
        public void undoImpersonation()
        {
            if (impersonationContext != null)
            {
                impersonationContext.Undo();
            }
            if (impersonatedIdentity != null)
            {
                impersonatedIdentity.Dispose();
                impersonatedIdentity = null;
            }
        }

        public void Dispose()
        {
            undoImpersonation();
        }

        /// <summary>
        /// WindowsIdentity.GetCurrent reflects thread impersonation. While impersonating, this
        /// gives the impersonated user's SID; otherwise it gives the process account's SID.
        /// </summary>
        public SecurityIdentifier SID
        {
            get
            {
                WindowsIdentity tempWindowsIdentity = null;

                tempWindowsIdentity = WindowsIdentity.GetCurrent();
                if (tempWindowsIdentity != null)
                {
                    return tempWindowsIdentity.User;
                }

                return null;
            }
        }

        /// <summary>
        /// Works because the native imports declare SetLastError, which lets
        /// Marshal.GetLastWin32Error return the code of the last failing call. Output has the form
        /// "(code)message". Calling another native function first would overwrite that code.
        /// </summary>
        public static string GetLastErrorInformation()
        {
            int nLastError = Marshal.GetLastWin32Error();
            string sLastError = new Win32Exception(nLastError).Message;

            return string.Format("({0}){1}", nLastError, sLastError);
        }
    }
}
