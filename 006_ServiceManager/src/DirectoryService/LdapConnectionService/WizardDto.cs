/*
 * One name/value pair for a wizard step, tied to a record and a policy.
 */
namespace ServiceManager.DirectoryService.LdapConnectionService
{
    public class WizardDto
    {
        public string recId { get; set; }

        public string policyId { get; set; }

        public string name { get; set; }

        public string value { get; set; }
    }
}
