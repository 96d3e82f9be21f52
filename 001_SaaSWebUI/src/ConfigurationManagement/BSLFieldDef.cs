/*
 * A baseline field as serialized into the FieldsDef JSON column.
 */
namespace SaaS.WebUI.ConfigurationManagement
{
    public class BSLFieldDef
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string CreatedDateTime { get; set; }
    }
}
