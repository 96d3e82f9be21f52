/*
 * Holds one provider row read on the MSP path: its name, default flag and optional
 * organizational-unit link.
 */
namespace DataLayer.Security.SaaS
{
    public class MSPAuthenticationProvider
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public string OrgUnitLink_Category { get; set; }
        /// <summary>
        /// A null link makes the provider apply to every MSP tenant.
        /// </summary>
        public string OrgUnitLink_RecID { get; set; }
    }
}
