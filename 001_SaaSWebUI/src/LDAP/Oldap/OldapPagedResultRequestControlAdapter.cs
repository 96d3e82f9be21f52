/*
 * Presents a paged-results request control as a SyncRequestControl for OpenLDAP; type, value and
 * flags go to the base when it is built, and Cookie reads and writes reach the wrapped control.
 */
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP.Oldap
{
    public class OldapPagedResultRequestControlAdapter : SyncRequestControl
    {
        public OldapPagedResultRequestControlAdapter(PageResultRequestControl control) : base(control.Type, control.GetValue(), control.IsCritical, control.ServerSide)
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
