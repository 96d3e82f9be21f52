/*
 * Returns a sync result string with its reference id, agent id and request JSON.
 */
namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class SyncCustomResultDTO
    {
        public string RefId { get; set; }

        public string TrustedAgentId { get; set; }

        public string RequestJson { get; set; }

        public string SyncResult { get; set; }
    }
}
