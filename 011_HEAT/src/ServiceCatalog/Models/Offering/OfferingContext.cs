/*
 * Bundles a session, a database connection and a localization controller so they can be passed
 * around together; all three are set once in the constructor and can only be read from outside.
 */
using DataLayer;
using HEAT.ObjectMatching.Localization;

namespace HEAT.ServiceCatalog.Models.Offering
{
    public class OfferingContext
    {
        public OfferingContext(ISessionContext sessionContext, IConnection connection, ILocalizationController localization)
        {
            SessionContext = sessionContext;
            Connection = connection;
            Localization = localization;
        }

        public ISessionContext SessionContext { get; private set; }

        public IConnection Connection { get; private set; }

        public ILocalizationController Localization { get; private set; }
    }
}
