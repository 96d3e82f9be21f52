/*
 * A named LDAP item with a display name and data type, holding child items to form a tree. Items
 * starts empty.
 */
using System.Collections.ObjectModel;

namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class LdapItem
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string DataType { get; set; }

        public Collection<LdapItem> Items { get; set; } = new Collection<LdapItem>();
    }
}
