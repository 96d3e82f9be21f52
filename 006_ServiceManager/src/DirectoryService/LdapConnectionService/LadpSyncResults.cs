/*
 * Maps a string key to the LDAP search result entries gathered for it.
 */
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class LadpSyncResults
    {
        public Dictionary<string, List<SearchResultEntry>> SyncResult { get; set; }
    }
}
