/*
 * Presents a DirSync request control as a SyncRequestControl, copying its type, value and flags
 * into the base when it is built and forwarding Cookie reads and writes to the wrapped control.
 */
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP.AD
{
    public sealed class SyncRequestControlAdapter : SyncRequestControl
    {
        private DirSyncRequestControl RequestControl { get; set; }

        public SyncRequestControlAdapter(DirSyncRequestControl requestControl)
            : base(requestControl.Type, requestControl.GetValue(), requestControl.IsCritical, requestControl.ServerSide)
        {
            this.RequestControl = requestControl;
        }

        public override byte[] Cookie
        {
            get
            {
                return RequestControl.Cookie;
            }

            set
            {
                RequestControl.Cookie = value;
            }
        }
    }
}
