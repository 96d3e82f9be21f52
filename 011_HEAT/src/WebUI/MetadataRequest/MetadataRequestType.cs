/*
 * Kinds of metadata request an item can carry; DistinctRequestItemComparer compares items by these
 * values.
 */
namespace HEAT.WebUI.MetadataRequest
{
    public enum MetadataRequestType
    {
        GetTableDefinition,
        GetFormBundle,
        GetBusinessObjectBundle,
        GetFormRuleSet,
        GetRuleForms,
        GetGrid,
        GetLayout,
        GetLayoutWorkspaceData,
        GetViewToolbarDefinition,
        GetDependencies
    }
}
