/*
 * Kinds of custom store; time zones are the only member.
 */
namespace HEAT.WebUI.CustomStore
{
    public enum CustomStoreType
    {
        TimeZones
    }
}
