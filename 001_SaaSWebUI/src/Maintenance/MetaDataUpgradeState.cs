/*
 * Conversion states; None, the first member, is the default value.
 */
namespace SaaS.WebUI.Maintenance
{
    // Metadata conversion state.
    public enum MetaDataUpgradeState
    {
        None,
        Progress,
        Succeeded,
        Failed
    }
}
