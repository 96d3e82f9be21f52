/*
 * Quality of a feature flag lookup: not found, invalid or valid.
 */
namespace DataLayer.Features
{
    public enum FeatureFlagResultQuality
    {
        NotFound,
        Invalid,
        Valid
    }
}
