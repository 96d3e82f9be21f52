/*
 * Response bucket kinds; each member's name becomes a key in MetadataProviderResponse.Items.
 */
namespace HEAT.WebUI.Metadata
{
    public enum MetadataType
    {
        TableDefinition,
        Rules,
        FormDefinition,
        FormRuleSet,
        GridDefinition,
        Layout,
        ViewToolbar,
        WorkspaceDefinition,
        Dependencies
    }
}
