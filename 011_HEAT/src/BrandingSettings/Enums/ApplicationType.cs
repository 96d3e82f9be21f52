/*
 * Applications that can be branded; styling rows may refer to them by name or by number.
 */
namespace HEAT.BrandingSettings.Enums
{
    public enum ApplicationType
    {
        Core,
        ITSM,
        Login,
        StandaloneUI
    }
}
