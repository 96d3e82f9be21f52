/*
 * Supplies the time zone custom store, filling it with zone data from helpers created anew on
 * every call.
 */
using HEAT.Data.DataTypes;
using HEAT.WebUI.CustomStore;
using SaaS.WebUI.TimeZones;

namespace SaaS.WebUI
{
    public partial class CustomStoreProvider
    {
        private CustomStoreInfo GetTimeZones()
        {
            return new CustomStoreInfo
            {
                Data = new TimeZonesHelper(new TimeZoneHelper()).GetTimeZoneData()
            };
        }
    }
}
