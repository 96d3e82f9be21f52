/*
 * Presents a paged-results response control as a SyncResponseControl for OpenLDAP and passes its
 * cookie through.
 */
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP.Oldap
{
    public class OldapPagedResultResponseControlAdapter : SyncResponseControl
    {
        public OldapPagedResultResponseControlAdapter(PageResultResponseControl control) : base(control.Type, control.GetValue(), control.IsCritical, control.ServerSide)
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
                // A non-empty cookie means more pages remain; an empty one marks the last page.
                return control.Cookie.Length != 0;
            }
        }

        PageResultResponseControl control;
    }
}
