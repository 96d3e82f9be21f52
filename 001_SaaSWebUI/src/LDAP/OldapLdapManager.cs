/*
 * OpenLDAP implementation of the manager: it builds sync and paged request controls and finds the
 * matching response control among those returned with a search. It wraps that control so callers
 * read Cookie and MoreData the same way for either server type.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Web;
using SaaS.Shared.DirectoryServices;
using SaaS.WebUI.LDAP.Oldap;

namespace SaaS.WebUI.LDAP
{
    public class OldapLdapManager : LdapManager
    {
        public override SyncRequestControl CreateSyncRequestControl(byte[] syncCookie)
        {
            // Always requests sync mode 1 with the given cookie.
            var c = new OldapSyncRequestControl(syncCookie, 1);
            return c;
        }
        
        public override SyncRequestControl CreatePagedRequestControl(byte[] syncCookie, int pageSize)
        {
            var requestControl = new OldapPagedResultRequestControlAdapter(new PageResultRequestControl(syncCookie) { PageSize = pageSize });
            return requestControl;
        }

        public override SyncResponseControl GetSyncResponseControl(IEnumerable<DirectoryControl> controls)
        {
            // Matches either a sync-done or a sync-info control; none gives null, and more than
            // one makes SingleOrDefault throw InvalidOperationException.
            DirectoryControl syncDoneDirControl = controls.Where(c => c.Type == OldapSyncResponseControl.ControlOIDSyncDone || c.Type == OldapSyncResponseControl.ControlOIDSyncInfoMessage).SingleOrDefault();
            if (syncDoneDirControl != null)
            {
                var control = new OldapSyncResponseControl(syncDoneDirControl);
                return control;
            }

            return null;
        }

        public override SyncResponseControl GetPagedResultResponseControl(IEnumerable<DirectoryControl> controls)
        {
            // The same single-match rule applies to the paged results control.
            DirectoryControl pagedResultsControl = controls.Where(c => c is PageResultResponseControl).SingleOrDefault();
            if (pagedResultsControl != null)
            {
                var responseControl = new OldapPagedResultResponseControlAdapter(pagedResultsControl as PageResultResponseControl);
                return responseControl;
            }
            return null;
        }
    }
}
