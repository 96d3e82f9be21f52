/*
 * Asks for the named properties of one directory entry, tagged with a message id.
 */
namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class RecordPropertiesRequestDTO
    {
        public string MessageId { get; set; }

        public string DistinguishedName { get; set; }

        public string[] Properties { get; set; }
    }
}
