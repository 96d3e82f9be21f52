/*
 * Presents a paged-results request control as a SyncRequestControl; its type, value and flags are
 * copied into the base when it is built, while Cookie reads and writes go straight to the wrapped
 * control.
 */
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP.AD
{
    public sealed class PagedResultRequestControlAdapter : SyncRequestControl
    {
        public PagedResultRequestControlAdapter(PageResultRequestControl control) : base(control.Type, control.GetValue(), control.IsCritical, control.ServerSide)
        {
            this.control = control;
        }

        public override byte[] Cookie
        {
            get
            {
                return control.Cookie;
            }

            set
            {
                control.Cookie = value;
            }
        }

        PageResultRequestControl control;
    }
}
