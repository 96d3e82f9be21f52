/*
 * Groups the credentials, search node, excluded objects, mapping field and filter text for an LDAP
 * sync.
 */
namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class LdapFilters
    {
        public LdapCredentials LdapCredentials { get; set; }

        public string Node { get; set; }

        public string ExcludedObjects { get; set; }

        public string MappingField { get; set; }

        public string Filters { get; set; }
    }
}
