/*
 * Three choices for handling metadata: overwrite, merge or ignore.
 */
namespace SaaS.WebUI.Staging
{
    public enum MetadataMergeOperation
    {
        Overwrite,
        Merge,
        Ignore
    }
}
