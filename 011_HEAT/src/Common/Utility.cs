/*
 * Builds a new OfferingContext from the caller's session, connection and localization controller;
 * each call returns a separate instance.
 */
using DataLayer;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models.Offering;

namespace HEAT.Common
{
    public static class Utility
    {
        public static OfferingContext GetOfferingContext(ISessionContext sessionContext, IConnection connection, ILocalizationController localization)
        {
            return new OfferingContext(sessionContext, connection, localization);
        }
    }
}
