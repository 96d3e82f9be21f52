/*
 * Presents a DirSync response control as a SyncResponseControl; Cookie and MoreData both come
 * directly from the wrapped control, so the server's own more-data flag decides whether syncing
 * continues.
 */
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP.AD
{
    public class SyncResponseControlAdapter : SyncResponseControl
    {
        public SyncResponseControlAdapter(DirSyncResponseControl control)
            : base(control.Type, control.GetValue(), control.IsCritical, control.ServerSide)
        {
            this.control = control;
        }

        public override byte[] Cookie
        {
            get { return control.Cookie; }
        }

        public override bool MoreData
        {
            get
            {
                return control.MoreData;
            }
        }

        DirSyncResponseControl control;
    }
}
