/*
 * Lists the selector kinds an AccessConfiguration can use; None is first, so it is the default
 * value.
 */
namespace HEAT.ServiceCatalog.Models.Access
{
    public enum AccessControlSelectorType
    {
        None,
        Validation,
        ValidationCheckedTree,
        Tree,
        CheckedTree
    }
}
