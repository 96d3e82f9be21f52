/*
 * Presents a paged-results response control as a SyncResponseControl and passes its cookie
 * through.
 */
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP.AD
{
    public class PagedResultResponseControlAdapter : SyncResponseControl
    {
        public PagedResultResponseControlAdapter(PageResultResponseControl control) : base(control.Type, control.GetValue(), control.IsCritical, control.ServerSide)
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
                // More pages remain while the server returns a non-empty cookie; an empty cookie
                // marks the last page.
                return control.Cookie.Length != 0;
            }
        }

        PageResultResponseControl control;
    }
}
