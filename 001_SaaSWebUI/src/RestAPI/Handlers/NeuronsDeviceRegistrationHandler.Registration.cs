using System;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class NeuronsDeviceRegistrationHandler
    {
        private ClientRegistrationModel GetClientRegistration(global::DataLayer.ISessionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            throw new NotImplementedException();
        }

        private void UpdateDeviceRegnData(global::DataLayer.ISessionContext context, DeviceRegistrationModel deviceRegistration, ClientRegistrationModel clientRegistration)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            throw new NotImplementedException();
        }
    }
}
