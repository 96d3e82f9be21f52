/*
 * An LDAP sync request: a record id, raw request JSON and its filters.
 */
namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class LdapSyncRequestDto
    {
        public string RecId { get; set; }

        public string RequestJson { get; set; }

        public LdapFilters Ldapfilter { get; set; }
    }
}
