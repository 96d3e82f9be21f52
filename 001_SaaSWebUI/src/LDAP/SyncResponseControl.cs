/*
 * Common base for response controls, letting sync code read a cookie and a more-data flag whatever
 * the server type.
 */
using System.DirectoryServices.Protocols;
using System.Web;

namespace SaaS.WebUI.LDAP
{
    public abstract class SyncResponseControl : DirectoryControl
    {
        public SyncResponseControl(string type, byte[] value, bool isCritical, bool serverSide) : base(type, value, isCritical, serverSide)
        {
        }

        public abstract byte[] Cookie { get; }
        public abstract bool MoreData { get; }
    }
}
