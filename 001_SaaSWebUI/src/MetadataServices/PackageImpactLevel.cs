/*
 * Impact levels, ordered None to High; the upper-case names alias the same values.
 */
namespace SaaS.WebUI.MetadataServices
{
    public enum PackageImpactLevel
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        LOW = Low,
        MEDIUM = Medium,
        HIGH = High
    }
}
