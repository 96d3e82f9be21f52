/*
 * Active Directory version of LdapManager. It wraps the DirSync and paged-results controls of
 * System.DirectoryServices.Protocols in adapters typed as SyncRequestControl or
 * SyncResponseControl. On the request side a control is built from the cookie, plus the page size
 * for paging. On the response side the matching control is picked from a reply and wrapped, or
 * null is returned when the reply lacks one.
 */
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using SaaS.WebUI.LDAP.AD;

namespace SaaS.WebUI.LDAP
{
    public class ADLdapManager : LdapManager
    {
        public override SyncRequestControl CreateSyncRequestControl(byte[] syncCookie)
        {
            return new SyncRequestControlAdapter(new DirSyncRequestControl(syncCookie));
        }

        public override SyncRequestControl CreatePagedRequestControl(byte[] syncCookie, int pageSize)
        {
            return new PagedResultRequestControlAdapter(new PageResultRequestControl(syncCookie) { PageSize = pageSize });
        }

        public override SyncResponseControl GetSyncResponseControl(IEnumerable<DirectoryControl> controls)
        {
            // SingleOrDefault throws if the reply holds more than one such control.
            var control = controls.OfType<DirSyncResponseControl>().SingleOrDefault();
            return control != null ? new SyncResponseControlAdapter(control) : null;
        }

        public override SyncResponseControl GetPagedResultResponseControl(IEnumerable<DirectoryControl> controls)
        {
            var control = controls.OfType<PageResultResponseControl>().SingleOrDefault();
            return control != null ? new PagedResultResponseControlAdapter(control) : null;
        }
    }
}
