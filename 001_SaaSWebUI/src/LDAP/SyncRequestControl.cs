/*
 * Base for LDAP request controls whose subclasses expose their cookie through a read-write Cookie
 * property.
 */
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP
{
    public abstract class SyncRequestControl : DirectoryControl
    {
        protected SyncRequestControl(string type, byte[] value, bool isCritical, bool serverSide)
            : base(type, value, isCritical, serverSide)
        {
        }

        public abstract byte[] Cookie { get; set; }
    }
}
