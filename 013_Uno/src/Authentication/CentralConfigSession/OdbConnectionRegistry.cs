using CentralConfig.Contract;
using ServiceManager.Service.Common;

namespace Uno.Authentication.CentralConfigSession
{
    /// <summary>
    /// Gives the session store the connection of the central configuration database.
    /// </summary>
    public class OdbConnectionRegistry
    {
        public IConfigServiceAPI ConfigService => ServiceFactory.GetService<IConfigServiceAPI>();
    }
}
