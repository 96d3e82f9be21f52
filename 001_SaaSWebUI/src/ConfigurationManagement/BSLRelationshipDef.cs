/*
 * A baseline relationship as serialized into the RelationsDef JSON column.
 */
namespace SaaS.WebUI.ConfigurationManagement
{
    public class BSLRelationshipDef
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string CreatedDateTime { get; set; }
    }
}
