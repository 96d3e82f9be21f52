using System;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        public static void LockUploadFile(string connectionId, ISessionContext context)
        {
            throw new NotImplementedException();
        }

        public static void SaveUploadFile(string connectionId, byte[] fileBytes, ISessionContext context, bool unlock)
        {
            throw new NotImplementedException();
        }
    }
}
